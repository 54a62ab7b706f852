/*
 * Resolves the channel version from version.txt, fetched through HttpDownloader across mirrors. It
 * then downloads the files published under that version's subpath: the required bzip2 manifest,
 * plus an optional packed list, pkg signature and translate list. GetVersionAsync should run
 * first, because it sets the SubPath on the shared PatchChannel that the later URLs and logs read.
 * If it cannot, it still sets a fallback subpath. Only the manifest throws DownloadException on a
 * failed fetch. The other three lists log the failure and return an empty list or null. A static
 * helper reads host and root path from a local INI.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Diag;
using Launcher.Core.Net;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// Resultado de la resolución de versión.
    /// </summary>
    public sealed class ChannelResolution
    {
        /// <summary>
        /// Null when the fallback subpath was used.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Set on both the success path and the fallback path, from Channel.SubPath.
        /// </summary>
        public string SubPath { get; set; } = string.Empty;

        /// <summary>
        /// Set only when version.txt was accepted.
        /// </summary>
        public string MirrorUsed { get; set; }

        public bool UsedFallbackSubPath { get; set; }

        /// <summary>
        /// Set only on the fallback path.
        /// </summary>
        public string Error { get; set; }
    }

    /// <summary>
    /// Cliente del canal de actualización: `version.txt` → `<version>/GameDataFileList.txt.bz2`.
    /// </summary>
    public sealed class ChannelClient
    {
        private readonly HttpDownloader _http;
        private readonly Log _log;

        public ChannelClient(HttpDownloader http, PatchChannel channel, Log log = null)
        {
            _http = http;
            Channel = channel;
            _log = log;
        }

        /// <summary>
        /// Shared mutable state. GetVersionAsync changes it through SetVersion or
        /// SetFallbackSubPath, and every later fetch builds its URL from it.
        /// </summary>
        public PatchChannel Channel { get; }

        /// <summary>
        /// Resuelve la versión del canal e inicializa el `subPath` de la ronda. Si
        /// `version.txt` falla o es inválido, se cae al fallback de subPath.
        /// </summary>
        public async Task<ChannelResolution> GetVersionAsync(string stateDir, CancellationToken ct)
        {
            var res = new ChannelResolution();
            // Caps the download at 3 attempts through maxAttemptsOverride.
            FetchResult fetch = await _http.FetchAsync(
                m => Channel.BuildVersionUrl(m), ct,
                maxAttemptsOverride: 3).ConfigureAwait(false);

            if (fetch.Ok)
            {
                string text = Encoding.UTF8.GetString(fetch.Bytes).Trim().Trim('\uFEFF').Trim();
                // Rejects empty text, text over 64 characters, and text containing '<', '>', a
                // space or a line break. An HTML body therefore fails on '<' instead of being
                // taken as a version.
                if (text.Length == 0 || text.Length > 64 || text.IndexOfAny(new[] { '<', '>', ' ', '\n', '\r' }) >= 0)
                {
                    _log?.Warn("version.txt con contenido inesperado (" + text.Length + " chars) desde " + fetch.Mirror);
                    // Replaces the result with a failure that keeps the mirror, so control falls
                    // through to the fallback path below.
                    fetch = new FetchResult { Status = FetchStatus.Failed, Error = "version.txt inválido", Mirror = fetch.Mirror };
                }
                else
                {
                    Channel.SetVersion(text);
                    res.Version = Channel.Version;
                    res.SubPath = Channel.SubPath;
                    res.MirrorUsed = fetch.Mirror;
                    _log?.Info("version.txt=" + text + " (" + fetch.Mirror + ") canal " + Channel.RootPath);

                    // Registra la versión localmente (un fallo de escritura solo se avisa).
                    if (stateDir != null) TrySaveVersion(stateDir, text);
                    return res;
                }
            }

            // Reached both when every mirror failed and when the content was rejected.
            Channel.SetFallbackSubPath();
            res.SubPath = Channel.SubPath;
            res.UsedFallbackSubPath = true;
            // Uses the fetch error, or "version.txt inválido" when the content was rejected.
            res.Error = fetch.Error ?? "version.txt no disponible";
            _log?.Warn("version.txt no disponible en ningún mirror (" + res.Error + "); subPath fallback " + Channel.SubPath);
            return res;
        }

        /// <summary>
        /// Writes UTF-8 without a BOM and creates the directory first. Any exception is only
        /// logged, so a local write failure never changes the resolution result.
        /// </summary>
        private void TrySaveVersion(string stateDir, string version)
        {
            try
            {
                System.IO.Directory.CreateDirectory(stateDir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(stateDir, "version.txt"), version,
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception e)
            {
                _log?.Warn("no se pudo guardar version.txt local: " + e.Message);
            }
        }

        /// <summary>Descarga y parsea el manifiesto de la versión actual.</summary>
        public async Task<IReadOnlyList<ManifestEntry>> GetManifestAsync(CancellationToken ct)
        {
            // No attempt override here, unlike the optional lists.
            FetchResult fetch = await _http.FetchAsync(m => Channel.BuildUrl(m, PatchChannel.ManifestLeaf), ct)
                .ConfigureAwait(false);
            if (!fetch.Ok)
            {
                // A 404 maps to NotFound and every other failure maps to Transport. Url may be
                // null, in which case the leaf name is reported.
                throw new DownloadException(
                    fetch.Status == FetchStatus.NotFound ? DownloadErrorKind.NotFound : DownloadErrorKind.Transport,
                    fetch.Url ?? PatchChannel.ManifestLeaf, fetch.StatusCode,
                    "manifest no disponible: " + (fetch.Error ?? "?"));
            }
            // Checks the header before parsing, so a body that is not bzip2 fails with a clear
            // message that includes its size and mirror.
            if (!Bzip2Util.HasBzip2Magic(fetch.Bytes))
            {
                throw new DownloadException(DownloadErrorKind.Other, fetch.Url ?? PatchChannel.ManifestLeaf,
                    fetch.StatusCode, "manifest sin magic bzip2 (" + fetch.Bytes.Length + " B) desde " + fetch.Mirror);
            }

            IReadOnlyList<ManifestEntry> entries;
            using (var ms = new System.IO.MemoryStream(fetch.Bytes, false))
            {
                entries = ManifestParser.ParseBz2(ms);
            }
            _log?.Info("manifest " + Channel.RootPath + Channel.SubPath + ": " + entries.Count +
                       " entradas (" + fetch.Bytes.Length + " B bz2, " + fetch.Mirror + ")");
            // Updated only after a successful parse, so a failed call keeps the previous mirror.
            LastManifestMirror = fetch.Mirror;
            return entries;
        }

        /// <summary>Mirror desde el que se obtuvo el último manifiesto.</summary>
        public string LastManifestMirror { get; private set; }

        /// <summary>
        /// Lista de ficheros empaquetados en los `.pkg` (`<subpath>GameDataFileList_PKG.txt.bz2`).
        /// Soft: si no está o falla la descarga, se avisa y se devuelve una lista vacía — el
        /// canal no la publica siempre.
        /// </summary>
        public async Task<IReadOnlyList<ManifestEntry>> GetPackedListAsync(CancellationToken ct)
        {
            // A single attempt, because this list is optional.
            FetchResult fetch = await _http.FetchAsync(
                m => Channel.BuildUrl(m, PatchChannel.PackedListLeaf), ct,
                maxAttemptsOverride: 1).ConfigureAwait(false);
            if (!fetch.Ok)
            {
                _log?.Info("lista empaquetada: " + (fetch.Status == FetchStatus.NotFound
                    ? "404 (el canal no publica nada dentro del pkg)"
                    : "no disponible (soft): " + fetch.Error));
                // Recorded per call, so each call overwrites the flag from the previous one.
                PackedListPresent = false;
                return new ManifestEntry[0];
            }
            // Only a failed fetch is soft. A body that was fetched but lacks the bzip2 header
            // still throws.
            if (!Bzip2Util.HasBzip2Magic(fetch.Bytes))
            {
                throw new DownloadException(DownloadErrorKind.Other, fetch.Url ?? PatchChannel.PackedListLeaf,
                    fetch.StatusCode, "lista empaquetada sin magic bzip2 (" + fetch.Bytes.Length + " B) desde " + fetch.Mirror);
            }

            IReadOnlyList<ManifestEntry> entries;
            using (var ms = new System.IO.MemoryStream(fetch.Bytes, false))
            {
                entries = ManifestParser.ParseBz2(ms);
            }
            PackedListPresent = true;
            _log?.Info("lista empaquetada " + Channel.RootPath + Channel.SubPath + ": " + entries.Count +
                       " entradas (" + fetch.Bytes.Length + " B bz2, " + fetch.Mirror + ")");
            return entries;
        }

        /// <summary>¿Se obtuvo la lista empaquetada en la última petición?</summary>
        public bool PackedListPresent { get; private set; }

        /// <summary>
        /// Firma del índice del `.pkg` (`pkg_idx.sig`). Soft como la lista empaquetada: null si
        /// no está, falla o la respuesta es HTML.
        /// </summary>
        public async Task<string> GetPkgSignatureAsync(CancellationToken ct)
        {
            try
            {
                // The positional 1 is the attempt limit. Any exception in this block returns null
                // after a warning, except a cancellation requested through ct, which is rethrown.
                FetchResult fetch = await _http.FetchAsync(m => Channel.BuildUrl(m, PatchChannel.PkgSignatureLeaf), ct, 1).ConfigureAwait(false);
                if (!fetch.Ok)
                {
                    _log?.Info("pkg_idx.sig: " + (fetch.Status == FetchStatus.NotFound ? "404 (soft)" : "no disponible (soft): " + fetch.Error));
                    return null;
                }
                string text = System.Text.Encoding.UTF8.GetString(fetch.Bytes);
                // Any "<html" anywhere in the body, in any letter case, is taken as an error page
                // and gives null.
                if (text.IndexOf("<html", System.StringComparison.OrdinalIgnoreCase) >= 0) return null;
                return text;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { _log?.Warn("pkg_idx.sig: error ignorado (soft): " + e.Message); return null; }
        }

        /// <summary>
        /// `GameDataTranslateFileList.txt`: lista de los ficheros traducidos, que están fuera de
        /// los pkg como ficheros sueltos. Soft: si no se publica o falla, lista vacía.
        /// </summary>
        public async Task<IReadOnlyList<ManifestEntry>> GetTranslateListAsync(CancellationToken ct)
        {
            try
            {
                // Also a single attempt and also soft. Unlike the manifest, this list is plain
                // text and has no header check.
                FetchResult fetch = await _http.FetchAsync(
                    m => Channel.BuildUrl(m, PatchChannel.TranslateListLeaf), ct,
                    maxAttemptsOverride: 1).ConfigureAwait(false);
                if (!fetch.Ok)
                {
                    _log?.Info("translate list: " + (fetch.Status == FetchStatus.NotFound
                        ? "404 (soft)" : "no disponible (soft): " + fetch.Error));
                    return new ManifestEntry[0];
                }
                string text = Encoding.UTF8.GetString(fetch.Bytes);
                // The same HTML check as the signature, giving an empty list instead of null.
                if (text.IndexOf("<html", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return new ManifestEntry[0];
                }
                // Uses the text overload of ManifestParser rather than ParseBz2.
                IReadOnlyList<ManifestEntry> entries = ManifestParser.Parse(text);
                _log?.Info("translate list: " + entries.Count + " entradas");
                return entries;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { _log?.Warn("translate list: error ignorado (soft): " + e.Message); return new ManifestEntry[0]; }
        }

        /// <summary>
        /// Lee el INI del servidor de parches y devuelve Host y RootPath si están presentes.
        /// El INI tiene una key por línea.
        /// </summary>
        public static bool TryReadPatchServerIni(string path, out string host, out string rootPath)
        {
            // The out values are set before the try, so they are defined on every return path.
            host = null;
            rootPath = null;
            try
            {
                if (!System.IO.File.Exists(path)) return false;
                foreach (string raw in System.IO.File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    // Skips blank lines, '#' and ';' comments, and section headers.
                    if (line.Length == 0 || line[0] == '#' || line[0] == ';' || line[0] == '[') continue;
                    int eq = line.IndexOf('=');
                    // eq > 0 requires a non-empty key, so lines without '=' or starting with '='
                    // are ignored.
                    if (eq > 0)
                    {
                        string key = line.Substring(0, eq).Trim();
                        string val = line.Substring(eq + 1).Trim();
                        // Empty values are skipped, so "Host=" does not clear a host set on an
                        // earlier line.
                        if (val.Length == 0) continue;
                        // Host and Server are aliases, and so are RootPath and Path. A later line
                        // overrides an earlier one. For example, "Server=a" followed by "Host=b"
                        // gives host "b".
                        if (key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                            key.Equals("Server", StringComparison.OrdinalIgnoreCase)) host = val;
                        else if (key.Equals("RootPath", StringComparison.OrdinalIgnoreCase) ||
                                 key.Equals("Path", StringComparison.OrdinalIgnoreCase)) rootPath = val;
                    }
                }
                // True when at least one of the two values was found. The other may still be null.
                return host != null || rootPath != null;
            }
            catch
            {
                // Any read error returns false, even if host or rootPath was assigned before the
                // error.
                return false;
            }
        }
    }
}
