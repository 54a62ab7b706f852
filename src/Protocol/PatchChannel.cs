using System;
using System.Globalization;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// HTTP channel of the patch: mirror + root + subpath + timestamp. It does not touch the network or
    /// the disk — it builds URLs and keeps the version that the server announces.
    /// </summary>
    public sealed class PatchChannel
    {
        /// <summary>Leaf of version.txt, which tells which subpath to use.</summary>
        public const string VersionFileLeaf = "/CompressionGameData/version.txt";

        /// <summary>Leaf of the manifest.</summary>
        public const string ManifestLeaf = "/GameDataFileList.txt.bz2";

        /// <summary>Leaf of the translate file list.</summary>
        public const string TranslateListLeaf = "/data/Translate/GameDataTranslateFileList.txt";

        /// <summary>Leaf of the packed file list.</summary>
        public const string PackedListLeaf = "/GameDataFileList_PKG.txt.bz2";

        /// <summary>Leaf of the package index signature.</summary>
        public const string PkgSignatureLeaf = "/pkg_idx.sig";

        /// <summary>Fallback subpath when the server does not have version.txt.</summary>
        public const string FallbackSubPath = "/CompressionGameData";

        public PatchChannel(string rootPath, string subPath = "")
        {
            RootPath = NormalizeRoot(rootPath);
            SubPath = NormalizeSub(subPath);
        }

        /// <summary>First path segment, without leading or trailing slashes.</summary>
        public string RootPath { get; }

        /// <summary>
        /// Path after the root and before the leaf, preceded by a slash and with no
        /// trailing slash; empty when there is none.
        /// </summary>
        public string SubPath { get; private set; }

        /// <summary>
        /// Version from version.txt, trimmed and without slashes.
        /// Null when the fallback subpath is in use.
        /// </summary>
        public string Version { get; private set; }

        /// <summary>True when the connection went through the fallback subpath.</summary>
        public bool UsedFallbackSubPath { get; private set; }

        /// <summary>Version obtained from the server: the subpath becomes “/&lt;version&gt;”.</summary>
        public void SetVersion(string version)
        {
            // Throws on null. "/v123/ " becomes "v123", so SubPath is "/v123".
            Version = version.Trim().Trim('/', '\\');
            SubPath = "/" + Version;
            UsedFallbackSubPath = false;
        }

        /// <summary>
        /// Used when version.txt cannot be read: sets the subpath to "/CompressionGameData".
        /// </summary>
        public void SetFallbackSubPath()
        {
            Version = null;
            SubPath = FallbackSubPath;
            UsedFallbackSubPath = true;
        }

        /// <summary>URL of a leaf under root and subpath: manifest, `PKG` list, `pkg_idx.sig` or similar.</summary>
        public string BuildUrl(string mirror, string leaf, DateTime? utcNow = null)
        {
            return BuildUrl(mirror, RootPath, SubPath, leaf, utcNow);
        }

        /// <summary>
        /// URL of a file listed in the manifest: the same path with a “.bz2” appended.
        /// </summary>
        public string BuildFileUrl(string mirror, string manifestPath, DateTime? utcNow = null)
        {
            // The manifest path may hold backslashes; BuildUrl turns them into slashes before
            // escaping.
            return BuildUrl(mirror, RootPath, SubPath, manifestPath + ".bz2", utcNow);
        }

        /// <summary>
        /// URL of a file of the shared package: the manifest path with “.gfb” appended,
        /// under the current subpath.
        /// </summary>
        public string BuildPackedFileUrl(string mirror, string manifestPath, DateTime? utcNow = null)
        {
            return BuildUrl(mirror, RootPath, SubPath, manifestPath + ".gfb", utcNow);
        }

        /// <summary>
        /// version.txt at the root with NO version in the path ("…/CompressionGameData/version.txt"):
        /// it is the file that tells you which subpath to use.
        /// </summary>
        public string BuildVersionUrl(string mirror, DateTime? utcNow = null)
        {
            // The subpath is left empty on purpose; the leaf itself carries
            // "/CompressionGameData", so the version is looked up before one is known.
            return BuildUrl(mirror, RootPath, string.Empty, VersionFileLeaf, utcNow);
        }

        /// <summary>
        /// URL in client format:
        /// “http://&lt;host&gt;/&lt;root&gt;/&lt;subpath&gt;/&lt;leaf&gt;?&lt;yyyyMMddHHmm UTC&gt;”.
        /// The timestamp only serves to bypass caches.
        /// </summary>
        /// <param name="mirror">“http://host” or “http://host:port”. Without a scheme, “http:” is assumed.</param>
        /// <param name="rootPath">First segment, with or without slashes.</param>
        /// <param name="subPath">Everything after the root, with or without a leading or trailing slash.</param>
        /// <param name="leaf">File or list name, with or without a leading slash.</param>
        /// <param name="utcNow">Injectable for tests; null takes the current moment in UTC.</param>
        public static string BuildUrl(string mirror, string rootPath, string subPath,
                                      string leaf, DateTime? utcNow = null)
        {
            SplitMirror(mirror, out string scheme, out string host);

            string root = NormalizeRoot(rootPath);
            string sub = NormalizeSub(subPath);

            string leafPath = leaf ?? string.Empty;
            // Without a leading slash, the leaf would be glued onto the last segment of the
            // subpath.
            if (leafPath.Length > 0 && leafPath[0] != '/' && leafPath[0] != '\\') leafPath = '/' + leafPath;
            // A null or empty root still leaves the leading "/" of the subpath, and the "/" added
            // below then gives a double slash.
            string plain = (root + sub + leafPath).Replace('\\', '/');
            string path = EscapePath(plain);

            DateTime now = utcNow ?? DateTime.UtcNow;
            // Minute resolution: requests made within the same UTC minute share a URL and may be
            // served from a cache.
            string stamp = now.ToString("yyyyMMddHHmm", CultureInfo.InvariantCulture);

            // Example: "http:" + "//" + "host" + "/" + "game/v1/a.txt" + "?202401021530".
            return scheme + "//" + host + "/" + path + "?" + stamp;
        }

        /// <summary>
        /// Escapes the path segment by segment: a segment with any character outside
        /// [a-z A-Z 0-9 - _ . ~] goes through Uri.EscapeDataString; the slashes between
        /// segments are kept.
        /// </summary>
        public static string EscapePath(string path)
        {
            string[] segments = path.Split('/');
            for (int i = 0; i < segments.Length; i++)
            {
                // Empty segments from doubled or edge slashes are kept, so the slashes come out as
                // they went in.
                if (segments[i].Length == 0) continue;
                // A segment made only of unreserved characters stays untouched; otherwise the
                // whole segment is escaped.
                if (NeedsEscape(segments[i])) segments[i] = Uri.EscapeDataString(segments[i]);
            }
            return string.Join("/", segments);
        }

        private static bool NeedsEscape(string segment)
        {
            foreach (char c in segment)
            {
                bool safe = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || (c >= '0' && c <= '9')
                            || c == '-' || c == '_' || c == '.' || c == '~';
                if (!safe) return true;
            }
            return false;
        }

        /// <summary>
        /// Cuts the mirror into scheme + host. Accepts “http://host”, “http://host/” or
        /// “host” on its own, also “host:port” with no scheme.
        /// The scheme comes out with its colon (“http:”) because that is what is embedded in the URL.
        /// </summary>
        public static void SplitMirror(string mirror, out string scheme, out string host)
        {
            string m = (mirror ?? string.Empty).Trim().TrimEnd('/');
            int schemeEnd = m.IndexOf("://", StringComparison.Ordinal);
            // A "://" at position 0 has no scheme before it, so it falls to the branch with the
            // default and keeps "://" in the host.
            if (schemeEnd > 0)
            {
                scheme = m.Substring(0, schemeEnd + 1);   // “http:”
                host = m.Substring(schemeEnd + 3);
            }
            else
            {
                scheme = "http:";
                host = m;
            }

            // “host/path” instead of “host”: only the host is kept, the path after it is dropped.
            int cut = host.IndexOf('/');
            // This also cuts anything after the first slash when there is no scheme.
            if (cut >= 0) host = host.Substring(0, cut);
        }

        private static string NormalizeRoot(string rootPath)
        {
            return (rootPath ?? string.Empty).Trim().Replace('\\', '/').Trim('/');
        }

        private static string NormalizeSub(string subPath)
        {
            // Only trailing slashes are trimmed; a leading slash is ensured below so the subpath
            // joins the root as "root/sub".
            string s = (subPath ?? string.Empty).Trim().Replace('\\', '/').TrimEnd('/');
            if (s.Length == 0) return string.Empty;
            return s[0] == '/' ? s : "/" + s;
        }
    }
}
