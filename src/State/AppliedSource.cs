namespace Launcher.Core.State
{
    /// <summary>Origen de la base del manifiesto aplicado.</summary>
    public enum AppliedSource
    {
        None,
        AppliedFile,
        NativeOld
    }
}
