/*
 * Plain data carriers for the network layer. FetchResult holds the outcome of a small in-memory
 * GET. DownloadException carries a typed failure kind plus the URL and HTTP status.
 * DownloadProgress is the snapshot passed to progress callbacks during a file download, and
 * DownloadResult describes a finished download. Only DownloadProgress derives a value: its
 * completion fraction.
 */
using System;

namespace Launcher.Core.Net {

    public sealed class FetchResult {
        public FetchStatus Status { get; set; }
        /// <summary>
        /// Starts as an empty array, so a failed fetch exposes zero bytes rather than null.
        /// </summary>
        public byte[] Bytes { get; set; } = new byte[0];
        public string Mirror { get; set; }
        public string Url { get; set; }
        public string Error { get; set; }
        public int StatusCode { get; set; }
        public bool Ok => Status == FetchStatus.Ok;
    }

    /// <summary>
    /// Fallo tipado de descarga: se distingue por Kind en vez de por texto.
    /// </summary>
    public sealed class DownloadException : Exception {
        public DownloadErrorKind Kind { get; }
        public string Url { get; }
        public int StatusCode { get; }
        public DownloadException(DownloadErrorKind kind, string url, int statusCode, string message, Exception inner = null) : base(message, inner) { Kind = kind; Url = url; StatusCode = statusCode; }
    }
    /// <summary>Progreso de descarga con velocidad y estimación restante.</summary>
    public sealed class DownloadProgress {
        public string Url { get; set; } = string.Empty;
        public long BytesReceived { get; set; }
        /// <summary>Bytes totales esperados; null si no se conocen.</summary>
        public long? TotalBytes { get; set; }
        public double BytesPerSecond { get; set; }
        public TimeSpan? Eta { get; set; }
        public bool Resumed { get; set; }
        /// <summary>
        /// Null when the total is unknown or zero. Otherwise it is received over total, capped at
        /// 1, so 150 of 100 bytes reports 1.0 and 25 of 100 reports 0.25.
        /// </summary>
        public double? Fraction { get { return TotalBytes.HasValue && TotalBytes.Value > 0 ? Math.Min(1d, (double)BytesReceived/(double)TotalBytes.Value) : (double?)null; } }
    }

    public sealed class DownloadResult {
        public string Path { get; }
        public long Bytes { get; }
        public string Mirror { get; }
        public bool Resumed { get; }
        /// <summary>
        /// Counts every mirror try across all rounds, including the failed ones.
        /// </summary>
        public int Attempts { get; }
        public DownloadResult(string path, long bytes, string mirror, bool resumed, int attempts) {
            Path = path; Bytes = bytes; Mirror = mirror; Resumed = resumed; Attempts = attempts;
        }
    }
}
