namespace Launcher.Core.Config
{
    /// <summary>De dónde salió la config del launcher.</summary>
    public enum ConfigSource
    {
        Embedded,
        Remote,
        Cache
    }

    /// <summary>Estado de la firma de la config.</summary>
    public enum SignatureState
    {
        NotAttempted,
        Missing
    }
}
