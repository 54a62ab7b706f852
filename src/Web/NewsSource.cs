namespace Launcher.Core.Web
{
    /// <summary>De dónde salieron las noticias mostradas.</summary>
    public enum NewsSource
    {
        None,
        Remote,
        Cache
    }
}
