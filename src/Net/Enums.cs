/*
 * Kinds of download failure, and the three outcomes of a fetch.
 */
namespace Launcher.Core.Net {
    public enum DownloadErrorKind {
        NotFound,
        Transient,
        Transport,
        HttpStatus,
        Other
    }

    public enum FetchStatus {
        Ok,
        NotFound,
        Failed
    }
}
