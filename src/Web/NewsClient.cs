/*
 * Loads a short list of news items from an HTTP or HTTPS JSON endpoint and falls back to the last
 * downloaded copy on disk. LoadAsync validates the URL and downloads the text through
 * GetBytesAsync under a size cap and a five-second limit. Parse turns the text into NewsItem
 * objects, the raw JSON is saved as the cache, and permitted images are stored in a folder under
 * names taken from a CRC of their URL. When the remote step fails, the cached JSON is parsed the
 * same way and only images already on disk are attached. Failures go into NewsResult.Error and the
 * log instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Launcher.Core.Diag;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Web
{
    public static class NewsClient
    {
        public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        public static readonly string[] Tags = { "update", "event", "maintenance", "info" };
        public const string CacheFileName = "news.json";
        public const string ImageDirName = "newsimg";
        public const string TrustedImageHost = "tordara.example";
        /// <summary>
        /// MaxItems caps the parsed entries, MaxImages caps new image downloads per load,
        /// MaxImageBytes is 512 KiB per image, and MaxTextLength caps each text field after
        /// trimming.
        /// </summary>
        public const int MaxItems = 20;
        public const int MaxImages = 8;
        public const long MaxImageBytes = 512L * 1024;
        public const int MaxTextLength = 2000;
        private static readonly string[] ImageExtensions = { ".png", ".jpg", ".jpeg", ".webp", ".gif" };

        /// <summary>
        /// Source is Remote whenever the download parses, even with zero items, but the cache is
        /// used only if it yields at least one item. FetchedAt keeps the construction time for
        /// remote results and takes the cache file's write time otherwise.
        /// </summary>
        public static async Task<NewsResult> LoadAsync(string url, string cacheFile, string imageDir, Log log, CancellationToken ct)
        {
            NewsResult r = new NewsResult { Url = url };
            Uri uri = null;
            if (!string.IsNullOrWhiteSpace(url))
            {
                Uri u;
                if (Uri.TryCreate(url.Trim(), UriKind.Absolute, out u) &&
                    (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                    uri = u;
            }

            if (uri != null)
            {
                try
                {
                    // A null result means a non-success HTTP status; timeouts and oversize bodies
                    // arrive as exceptions and reach the generic catch below.
                    string json = await GetTextAsync(uri.AbsoluteUri, ct).ConfigureAwait(false);
                    if (json != null)
                    {
                        // Parsing runs before the cache write, so JSON that fails to parse is
                        // never stored and the previous cache survives.
                        IReadOnlyList<NewsItem> items = Parse(json, uri);
                        r.Items = items;
                        r.Source = NewsSource.Remote;
                        // A failed cache write is only logged; the freshly parsed items are still
                        // returned.
                        try
                        {
                            string dir = Path.GetDirectoryName(cacheFile);
                            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                            AtomicFile.WriteAllText(cacheFile, json);
                        }
                        catch (Exception ex) { if (log != null) log.Warn("news: caché no escrita: " + ex.Message); }
                        if (imageDir != null) await FetchImagesAsync(items, imageDir, log, ct).ConfigureAwait(false);
                        if (log != null) log.Info("news: " + items.Count + " noticia(s) desde " + uri.Host);
                        return r;
                    }
                    r.Error = "news.json no disponible (" + uri.Host + ")";
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { r.Error = "cancelado"; if (log != null) log.Info("news: cancelado"); return r; }
                catch (Exception ex) { r.Error = ex.Message; }
                if (log != null) log.Info("news: remoto falló (" + r.Error + "); se intenta la caché");
            }
            else if (!string.IsNullOrWhiteSpace(url))
            {
                // An unusable URL is recorded as the error, but the cache is still tried below
                // with a null news URI, so only the TrustedImageHost domain passes the image
                // check.
                r.Error = "urls.news inválida: " + url;
            }

            try
            {
                if (File.Exists(cacheFile))
                {
                    IReadOnlyList<NewsItem> items = Parse(File.ReadAllText(cacheFile, Encoding.UTF8), uri);
                    if (items.Count > 0)
                    {
                        r.Items = items;
                        r.Source = NewsSource.Cache;
                        r.FetchedAt = File.GetLastWriteTime(cacheFile);
                        if (imageDir != null) AttachCachedImages(items, imageDir);
                        if (log != null) log.Info("news: " + items.Count + " noticia(s) desde la caché local (" + r.FetchedAt.ToString("yyyy-MM-dd HH:mm") + ")");
                        return r;
                    }
                }
            }
            catch (Exception ex) { if (log != null) log.Warn("news: caché ilegible: " + ex.Message); }
            // Both remote and cache gave nothing. Error keeps the remote failure if there was one,
            // and the log otherwise describes an empty URL or a missing cache.
            r.Source = NewsSource.None;
            if (log != null) log.Info("news: sin noticias (" + (r.Error ?? (string.IsNullOrWhiteSpace(url) ? "urls.news vacía" : "sin caché")) + ")");
            return r;
        }

        /// <summary>
        /// Accepts either a top-level array or an object holding a "news" array; "items" is
        /// consulted only when there is no "news" key. Non-object entries and entries without a
        /// non-blank title are skipped, and the list stops at MaxItems. Other shapes give an empty
        /// list, and malformed JSON throws from the serializer.
        /// </summary>
        public static IReadOnlyList<NewsItem> Parse(string json, Uri newsUri)
        {
            // The limit uses the same number as the download cap in GetTextAsync.
            var ser = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            object root = ser.DeserializeObject(json);
            object[] arr = root as object[];
            if (arr == null)
            {
                Dictionary<string, object> d = root as Dictionary<string, object>;
                if (d != null)
                {
                    object v;
                    if (d.TryGetValue("news", out v)) arr = v as object[];
                    else if (d.TryGetValue("items", out v)) arr = v as object[];
                }
            }
            var list = new List<NewsItem>();
            if (arr == null) return list;
            foreach (object o in arr)
            {
                Dictionary<string, object> d = o as Dictionary<string, object>;
                if (d == null) continue;
                var it = new NewsItem();
                it.Tag = NormalizeTag(GetString(d, "tag"));
                ReadText(d, "title", it.Title);
                ReadText(d, "summary", it.Summary);
                if (it.Title.Count == 0) continue;
                it.Url = NormalizeHttpUrl(GetString(d, "url"));
                string img = GetString(d, "image");
                // The accepted URL is stored in its canonical absolute form, which is also the
                // string ImageCacheName hashes.
                it.Image = IsAllowedImageUrl(img, newsUri) ? new Uri(img.Trim()).AbsoluteUri : null;
                it.Date = NormalizeDate(GetString(d, "date"));
                list.Add(it);
                if (list.Count >= MaxItems) break;
            }
            return list;
        }

        /// <summary>
        /// Matching ignores case and surrounding spaces. Spanish and plural aliases map onto the
        /// known tags, so " Parche " becomes "update", and anything unrecognised, null included,
        /// becomes "info".
        /// </summary>
        public static string NormalizeTag(string tag)
        {
            string t = (tag ?? string.Empty).Trim().ToLowerInvariant();
            foreach (string k in Tags) if (k == t) return k;
            if (t == "maint" || t == "mantenimiento" || t == "maintenance") return "maintenance";
            if (t == "evento" || t == "events") return "event";
            if (t == "patch" || t == "parche" || t == "updates") return "update";
            return "info";
        }

        /// <summary>
        /// Returns the canonical absolute form of an http or https URL, or null for blank, relative
        /// or other-scheme input, so file: and script links are dropped.
        /// </summary>
        public static string NormalizeHttpUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            Uri u;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return null;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return null;
            return u.AbsoluteUri;
        }

        /// <summary>
        /// Accepts an image only over http or https, and only from the TrustedImageHost domain, any
        /// of its subdomains, or the news feed's own host, compared without case.
        /// </summary>
        public static bool IsAllowedImageUrl(string url, Uri newsUri)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;
            Uri u;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            string h = u.Host.ToLowerInvariant();
            // The leading dot in the suffix check keeps a host such as "eviltordara.example" from
            // matching.
            if (h == TrustedImageHost || h.EndsWith("." + TrustedImageHost, StringComparison.Ordinal)) return true;
            if (newsUri != null && string.Equals(h, newsUri.Host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// The name is the eight-digit lowercase hex CRC-32 of the URL's UTF-8 bytes plus a known
        /// image extension. A path ending in ".PNG" keeps ".png", while an unknown or missing
        /// extension or an unparsable URL gives ".img". Query strings never affect the extension
        /// because only AbsolutePath is examined.
        /// </summary>
        public static string ImageCacheName(string url)
        {
            string ext = ".img";
            try
            {
                string e = Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant();
                foreach (string x in ImageExtensions) if (x == e) { ext = e; break; }
            }
            catch { }
            uint h = Crc32Util.Compute(Encoding.UTF8.GetBytes(url));
            return h.ToString("x8", CultureInfo.InvariantCulture) + ext;
        }

        /// <summary>
        /// Images already on disk are attached without counting toward MaxImages. Each attempted
        /// download counts, failed ones included, so with ten uncached images only the first eight
        /// are tried and the rest wait for a later load.
        /// </summary>
        private static async Task FetchImagesAsync(IReadOnlyList<NewsItem> items, string imageDir, Log log, CancellationToken ct)
        {
            int n = 0;
            foreach (NewsItem it in items)
            {
                if (it.Image == null) continue;
                string name = ImageCacheName(it.Image);
                string dest = Path.Combine(imageDir, name);
                if (File.Exists(dest)) { it.ImageFile = name; continue; }
                if (n >= MaxImages) continue;
                n++;
                try
                {
                    Directory.CreateDirectory(imageDir);
                    byte[] b = await GetBytesAsync(it.Image, MaxImageBytes, ct).ConfigureAwait(false);
                    if (b == null || b.Length == 0) continue;
                    // Writing to a side file and then replacing keeps a partial download from
                    // passing the File.Exists check above as a cached image.
                    string tmp = dest + ".tmp";
                    File.WriteAllBytes(tmp, b);
                    AtomicFile.Replace(tmp, dest);
                    it.ImageFile = name;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
                catch (Exception ex) { if (log != null) log.Warn("news: imagen no descargada " + it.Image + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Cache path only, with no network access: ImageFile is set only for items whose hashed
        /// file already exists.
        /// </summary>
        private static void AttachCachedImages(IReadOnlyList<NewsItem> items, string imageDir)
        {
            foreach (NewsItem it in items)
            {
                if (it.Image == null) continue;
                string name = ImageCacheName(it.Image);
                if (File.Exists(Path.Combine(imageDir, name))) it.ImageFile = name;
            }
        }

        private static async Task<string> GetTextAsync(string url, CancellationToken ct)
        {
            byte[] b = await GetBytesAsync(url, 4 * 1024 * 1024, ct).ConfigureAwait(false);
            if (b == null) return null;
            // A leading UTF-8 byte order mark is skipped so the serializer sees the JSON from its
            // first character.
            int skip = (b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF) ? 3 : 0;
            return Encoding.UTF8.GetString(b, skip, b.Length - skip);
        }

        private static async Task<byte[]> GetBytesAsync(string url, long maxBytes, CancellationToken ct)
        {
            // The linked source applies the five-second Timeout to the whole request, body
            // included, while still honouring the caller's token.
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cts.CancelAfter(Timeout);
                try
                {
                    using (HttpResponseMessage resp = await HttpDownloader.Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return null;
                        long? len = resp.Content.Headers.ContentLength;
                        // The declared length is checked first so an oversize body is refused
                        // before reading. The running check below covers responses with no
                        // Content-Length or ones that send more than declared.
                        if (len.HasValue && len.Value > maxBytes) throw new InvalidDataException("respuesta demasiado grande (" + len.Value + " B)");
                        using (Stream s = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var ms = new MemoryStream())
                        {
                            byte[] buf = new byte[16 * 1024];
                            int n;
                            while ((n = await s.ReadAsync(buf, 0, buf.Length, cts.Token).ConfigureAwait(false)) > 0)
                            {
                                ms.Write(buf, 0, n);
                                if (ms.Length > maxBytes) throw new InvalidDataException("respuesta demasiado grande (> " + maxBytes + " B)");
                            }
                            return ms.ToArray();
                        }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    throw new TimeoutException("timeout (" + Timeout.TotalSeconds + " s) en " + url);
                }
            }
        }

        /// <summary>
        /// Strings are trimmed and capped at MaxTextLength, numbers and booleans are converted with
        /// the invariant culture, and nested objects or arrays give null.
        /// </summary>
        private static string GetString(Dictionary<string, object> d, string key)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return null;
            string s = v as string;
            if (s != null) return Truncate(s);
            if (v is Dictionary<string, object> || v is object[]) return null;
            return Truncate(Convert.ToString(v, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A plain string is stored under NewsItem.AnyLang. An object is read as language code to
        /// text, keeping only string values whose keys are at most eight characters, lower-cased:
        /// {"ES":"Hola","en":"Hi"} fills "es" and "en". Blank values are ignored, so the map can
        /// stay empty and Parse then skips the item.
        /// </summary>
        private static void ReadText(Dictionary<string, object> d, string key, Dictionary<string, string> into)
        {
            object v;
            if (!d.TryGetValue(key, out v) || v == null) return;
            string s = v as string;
            if (s != null) { if (!string.IsNullOrWhiteSpace(s)) into[NewsItem.AnyLang] = Truncate(s); return; }
            Dictionary<string, object> m = v as Dictionary<string, object>;
            if (m != null)
            {
                foreach (KeyValuePair<string, object> kv in m)
                {
                    string x = kv.Value as string;
                    if (x != null && !string.IsNullOrWhiteSpace(x) && kv.Key.Length <= 8)
                        into[kv.Key.ToLowerInvariant()] = Truncate(x);
                }
            }
        }

        /// <summary>
        /// Parsable dates are rendered as yyyy-MM-dd in UTC, with values that have no offset taken
        /// as UTC already; anything else is kept as trimmed text cut to 32 characters.
        /// </summary>
        private static string NormalizeDate(string date)
        {
            if (string.IsNullOrWhiteSpace(date)) return null;
            string s = date.Trim();
            DateTime dt;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out dt))
                return dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return s.Length > 32 ? s.Substring(0, 32) : s;
        }

        private static string Truncate(string s)
        {
            if (s == null) return null;
            s = s.Trim();
            return s.Length <= MaxTextLength ? s : s.Substring(0, MaxTextLength);
        }
    }
}
