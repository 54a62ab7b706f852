/*
 * Downloads patch resources over HTTP from a list of mirrors through one shared HttpClient.
 * FetchAsync reads small bodies into memory. DownloadToFileAsync takes a concurrency slot, then
 * DownloadCoreAsync walks rounds of mirrors and calls DownloadOnceAsync per attempt until one
 * writes a complete .part, which is then moved over the destination. Mirror order, backoff and the
 * preferred-mirror index are shared by both paths, and a success on either changes which mirror
 * later calls try first. Cancellation of the caller's token is rethrown, while timeouts from the
 * internal linked tokens become retryable failures.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Config;
using Launcher.Core.Diag;

namespace Launcher.Core.Net
{
    /// Cliente HTTP para descargas de parches:
    ///   - Descarga a <destino>.part y rename al final. Un .part a medias
    ///     se reanuda en el siguiente intento.
    ///   - Reanudación con Range: 206 + Content-Range y, si el servidor no
    ///     entiende el Range (200), reinicio limpio en vez de corromper el
    ///     fichero.
    ///   - Reintento por rondas recorriendo los mirrors en orden de
    ///     preferencia.
    ///   - Progreso por tramos: watchdog de lectura sobre el stream y
    ///     velocidad medida sólo sobre lo escrito en esta sesión.
    public sealed class HttpDownloader
    {
        /// <summary>
        /// Number of passes over the whole mirror list. With 3 mirrors and 4 rounds, a download
        /// makes at most 12 attempts.
        /// </summary>
        public int MaxRounds { get; set; } = 4;
        /// <summary>
        /// Limits the wait for response headers in DownloadOnceAsync. FetchAsync adds it to
        /// ReadTimeout as a single deadline for the whole request, 45 seconds with the defaults.
        /// </summary>
        public TimeSpan HeadersTimeout { get; set; } = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Per-read stall limit. The timer is re-armed before each body read, so a slow but moving
        /// stream never trips it; only a read that delivers nothing for this long does.
        /// </summary>
        public TimeSpan ReadTimeout { get; set; } = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Base delay between rounds, doubled per round by Backoff.
        /// </summary>
        public TimeSpan BackoffBase { get; set; } = TimeSpan.FromSeconds(1);

        const int BufferSize = 64 * 1024;
        /// <summary>
        /// One client per process, built on first use by exactly one thread. CreateClient also
        /// changes process-wide ServicePointManager settings at that moment.
        /// </summary>
        static readonly Lazy<HttpClient> _client = new Lazy<HttpClient>(CreateClient, LazyThreadSafetyMode.ExecutionAndPublication);
        static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

        readonly List<string> _mirrors;
        readonly Log _log;
        /// <summary>
        /// Limits simultaneous file downloads. It is replaced, not resized, when Concurrency is
        /// set.
        /// </summary>
        SemaphoreSlim _slots;
        int _concurrency;
        /// <summary>
        /// Index into _mirrors of the last mirror that succeeded; every attempt order starts here.
        /// </summary>
        int _preferred;

        public HttpDownloader(IEnumerable<string> mirrors, Log log = null, int concurrency = 4)
        {
            _mirrors = new List<string>();
            foreach (var m in mirrors)
            {
                // Blank entries are dropped, and surrounding whitespace plus trailing slashes are
                // removed, so " host/ " is stored as "host".
                if (!string.IsNullOrWhiteSpace(m)) _mirrors.Add(m.Trim().TrimEnd('/'));
            }
            // At least one usable mirror is required, because every ordering and PreferredMirror
            // index into this list.
            if (_mirrors.Count == 0) throw new ArgumentException("sin mirrors", "mirrors");
            _log = log;
            _concurrency = Math.Max(1, concurrency);
            _slots = new SemaphoreSlim(_concurrency, _concurrency);
        }

        public static HttpClient Client { get { return _client.Value; } }

        public IReadOnlyList<string> Mirrors { get { return _mirrors; } }
        public RateLimiter Limiter { get; set; }
        /// <summary>
        /// Setting creates a new semaphore. Downloads that already acquired, or are waiting on, the
        /// old one keep using it, so the new limit applies only to calls made afterwards.
        /// </summary>
        public int Concurrency { get { return _concurrency; } set { var n = Math.Max(1, value); _concurrency = n; _slots = new SemaphoreSlim(n, n); } }
        /// <summary>
        /// Min keeps the stored index within the list.
        /// </summary>
        public string PreferredMirror { get { return _mirrors[Math.Min(_preferred, _mirrors.Count - 1)]; } }

        static HttpClient CreateClient()
        {
            // Raises the per-host connection cap to at least 32 and skips the Expect: 100-continue
            // round trip; both settings are process-wide.
            ServicePointManager.DefaultConnectionLimit = Math.Max(ServicePointManager.DefaultConnectionLimit, 32);
            ServicePointManager.Expect100Continue = false;
            // Asks for TLS 1.2 and 1.3. If the runtime rejects that combination, it falls back to
            // TLS 1.2 alone, and if that fails too the existing setting is kept.
            try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; }
            catch { try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; } catch { } }
            // Automatic decompression is off, so the bytes read from the body are the bytes
            // written to disk and counted against Range offsets and expected sizes. Cookies are
            // not kept between requests.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = DecompressionMethods.None,
                UseCookies = false
            };
            var client = new HttpClient(handler);
            // Timeout total infinito: son ficheros de GB; el stall watchdog por
            // lectura decide cuándo se considera muerta una conexión.
            client.Timeout = Timeout.InfiniteTimeSpan;
            // Sends the launcher name and version with every request.
            client.DefaultRequestHeaders.UserAgent.ParseAdd("TordaRaLauncher/" + ConfigLoadResult.LauncherVersion);
            return client;
        }

        /// Orden de intentos: preferido primero, rotando el resto.
        List<string> OrderedMirrors()
        {
            // Rotation starting at the preferred mirror: with mirrors [A, B, C] and B preferred,
            // the order is B, C, A.
            var list = new List<string>(_mirrors.Count);
            int start = Math.Min(_preferred, _mirrors.Count - 1);
            for (int i = 0; i < _mirrors.Count; i++) list.Add(_mirrors[(start + i) % _mirrors.Count]);
            return list;
        }
        /// <summary>
        /// A mirror not in the list leaves the preference unchanged.
        /// </summary>
        void MarkGood(string mirror) { int i = _mirrors.IndexOf(mirror); if (i >= 0) _preferred = i; }

        /// <summary>
        /// Doubling capped at round 4. With a 1 s base, rounds 0 to 4 wait 1, 2, 4, 8 and 16 s, and
        /// later rounds stay at 16 s.
        /// </summary>
        TimeSpan Backoff(int round) { return TimeSpan.FromMilliseconds(BackoffBase.TotalMilliseconds * (1 << Math.Min(round, 4))); }

        // ---- small fetch ---------------------------------------------------

        /// Fetch de recursos pequeños (manifests, indexes). No escribe ficheros.
        public async Task<FetchResult> FetchAsync(Func<string, string> urlByMirror, CancellationToken ct, int? maxAttemptsOverride = null)
        {
            // Starts as Failed. Each attempt overwrites Url, StatusCode and Error, so a final
            // failure reports the last attempt.
            var result = new FetchResult { Status = FetchStatus.Failed };
            // The override replaces MaxRounds as a number of rounds, not as a count of single
            // requests.
            int rounds = maxAttemptsOverride ?? MaxRounds;
            for (int round = 0; round < rounds; round++)
            {
                // Counted per round; a success anywhere returns before this count matters.
                int notFound = 0;
                var order = OrderedMirrors();
                foreach (var mirror in order)
                {
                    ct.ThrowIfCancellationRequested();
                    string url = urlByMirror(mirror);
                    result.Url = url;
                    try
                    {
                        using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
                        {
                            // One deadline covers both headers and body, since ResponseContentRead
                            // buffers the whole content before GetAsync completes.
                            cts.CancelAfter(HeadersTimeout + ReadTimeout);
                            using (var resp = await Client.GetAsync(url, HttpCompletionOption.ResponseContentRead, cts.Token).ConfigureAwait(false))
                            {
                                int code = (int)resp.StatusCode;
                                result.StatusCode = code;
                                if (resp.IsSuccessStatusCode)
                                {
                                    result.Bytes = await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                                    result.Status = FetchStatus.Ok;
                                    result.Mirror = mirror;
                                    result.Error = null;
                                    MarkGood(mirror);
                                    return result;
                                }
                                // A 404 is not logged. The loop moves to the next mirror, and the
                                // 404 only counts toward the all-mirrors-missing check.
                                if (code == 404) { notFound++; result.Error = "404 " + url; continue; }
                                result.Error = code + " " + resp.ReasonPhrase + " " + url;
                                _log?.Warn("GET " + url + " -> " + code);
                            }
                        }
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Network errors and this method's own timeout end up here; the attempt is
                        // recorded and the loop moves to the next mirror.
                        result.Error = Diag.Log.Describe(ex) + " (" + url + ")";
                        _log?.Warn("GET " + url + " falló: " + Diag.Log.Describe(ex));
                    }
                }
                // When every mirror answered 404 in the same round, the resource is reported as
                // NotFound at once instead of retrying further rounds. A single other outcome in
                // the round prevents this.
                if (notFound == order.Count) { result.Status = FetchStatus.NotFound; return result; }
                // No wait after the last round.
                if (round + 1 < rounds) await Task.Delay(Backoff(round), ct).ConfigureAwait(false);
            }
            // Still Failed, carrying the last attempt's URL, status and error.
            return result;
        }

        // ---- file download -------------------------------------------------

        /// Descarga a <destPath>, reanudando si hay <destPath>.part. Reintenta
        /// por rondas; orden de mirrors en cada ronda.
        public async Task<DownloadResult> DownloadToFileAsync(
            Func<string, string> urlByMirror,
            string destPath,
            long? expectedSize,
            IProgress<DownloadProgress> progress,
            CancellationToken ct)
        {
            // Captured locally so Release goes to the semaphore that was acquired, even if
            // Concurrency swaps _slots during the download.
            var slots = _slots;
            await slots.WaitAsync(ct).ConfigureAwait(false);
            try { return await DownloadCoreAsync(urlByMirror, destPath, expectedSize, progress, ct).ConfigureAwait(false); }
            finally { slots.Release(); }
        }

        async Task<DownloadResult> DownloadCoreAsync(Func<string, string> urlByMirror, string destPath, long? expectedSize, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            // Partial data lives beside the destination and survives failed attempts, so a later
            // attempt on any mirror or round resumes from it.
            string partPath = destPath + ".part";
            var dir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            Exception lastError = null;
            int attempts = 0;
            bool anyResumed = false;

            // lastError is overwritten on each failure, so the exception finally thrown belongs to
            // the last failed attempt.
            for (int round = 0; round < MaxRounds; round++)
            {
                int notFound = 0;
                var order = OrderedMirrors();
                foreach (var mirror in order)
                {
                    ct.ThrowIfCancellationRequested();
                    string url = urlByMirror(mirror);
                    try
                    {
                        // Counted before the attempt, so failures are included in
                        // DownloadResult.Attempts.
                        attempts++;
                        var onceResult = await DownloadOnceAsync(url, partPath, expectedSize, progress, ct).ConfigureAwait(false);
                        anyResumed |= onceResult.Resumed;
                        // Any existing destination is replaced. The .part is renamed only after
                        // DownloadOnceAsync returned without throwing.
                        if (File.Exists(destPath)) File.Delete(destPath);
                        File.Move(partPath, destPath);
                        MarkGood(mirror);
                        return new DownloadResult(destPath, onceResult.Bytes, mirror, anyResumed, attempts);
                    }
                    catch (DownloadException ex) when (ex.Kind == DownloadErrorKind.NotFound)
                    {
                        // NotFound is not logged; it only feeds the per-round 404 count.
                        notFound++;
                        lastError = ex;
                        // .part de otro mirror puede ser el bueno; NO se borra aquí.
                    }
                    catch (DownloadException ex)
                    {
                        lastError = ex;
                        _log?.Warn("descarga " + url + ": " + ex.Message);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (OperationCanceledException oce)
                    {
                        // A cancellation not caused by the caller's token comes from an internal
                        // timeout, so it is recorded as Transient and the next mirror is tried.
                        lastError = new DownloadException(DownloadErrorKind.Transient, url, 0, "timeout", oce);
                        _log?.Warn("descarga " + url + ": timeout");
                    }
                    catch (Exception ex) when (ex is HttpRequestException || ex is IOException || ex is WebException || ex is UnauthorizedAccessException)
                    {
                        // Network, file-system and access errors become Transient and the loop
                        // moves to the next mirror. Any other exception type propagates out of the
                        // download.
                        lastError = new DownloadException(DownloadErrorKind.Transient, url, 0, Diag.Log.Describe(ex), ex);
                        _log?.Warn("descarga " + url + ": " + Diag.Log.Describe(ex));
                    }
                }
                // Todas las copias dan 404: el artefacto no existe en ningún
                // mirror, no tiene sentido reintentar (404 terminal).
                if (notFound == order.Count) throw lastError;
                // No wait after the last round.
                if (round + 1 < MaxRounds) await Task.Delay(Backoff(round), ct).ConfigureAwait(false);
            }
            // lastError is null only when MaxRounds is zero or less, since then no attempt ran.
            throw lastError ?? new DownloadException(DownloadErrorKind.Transient, urlByMirror(_mirrors[0]), 0, "sin intentos", null);
        }

        /// <summary>
        /// Bytes is the total size of the .part, resumed bytes included. Resumed tells whether this
        /// attempt appended.
        /// </summary>
        struct OnceResult { public long Bytes; public bool Resumed; }

        async Task<OnceResult> DownloadOnceAsync(string url, string partPath, long? expectedSize, IProgress<DownloadProgress> progress, CancellationToken ct)
        {
            // The current length of any leftover .part decides whether a Range request is sent.
            long existing = File.Exists(partPath) ? new FileInfo(partPath).Length : 0;
            if (expectedSize.HasValue && existing > expectedSize.Value)
            {
                // .part más grande que el fichero: nada cuadra. Fuera.
                File.Delete(partPath);
                existing = 0;
            }

            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            using (var req = new HttpRequestMessage(HttpMethod.Get, url))
            {
                // Requests an open-ended range from the first missing byte: with 1000 bytes
                // already on disk, the request asks for bytes=1000-.
                if (existing > 0) req.Headers.Range = new RangeHeaderValue(existing, null);
                // This timer covers only the wait for headers; the read loop re-arms it with
                // ReadTimeout.
                cts.CancelAfter(HeadersTimeout);
                HttpResponseMessage resp;
                try
                {
                    resp = await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A header timeout is Transient, and the .part is left intact for the next
                    // attempt.
                    throw new DownloadException(DownloadErrorKind.Transient, url, 0, "timeout esperando cabeceras", null);
                }

                using (resp)
                {
                    int code = (int)resp.StatusCode;
                    long? total;
                    bool append;
                    // A 200 carries the whole body, so the .part is rewritten from byte zero
                    // through FileMode.Create below.
                    if (code == 200)
                    {
                        // El servidor ignoró el Range (o no hay nada que resumir):
                        // reinicio limpio, NUNCA se empalma un 200 a un .part.
                        append = false;
                        existing = 0;
                        total = resp.Content.Headers.ContentLength;
                    }
                    else if (code == 206)
                    {
                        var cr = resp.Content.Headers.ContentRange;
                        // If the server starts the range anywhere other than the .part length,
                        // appending would misplace data. For example, with 1000 bytes on disk and
                        // a range starting at 0, the .part is deleted and the next attempt starts
                        // without Range.
                        if (cr != null && cr.HasRange && cr.From.HasValue && cr.From.Value != existing)
                        {
                            File.Delete(partPath);
                            throw new DownloadException(DownloadErrorKind.Transient, url, code, "206 con offset inesperado " + cr.From.Value + " != " + existing, null);
                        }
                        append = true;
                        // The total prefers the Content-Range length. Otherwise it is the resumed
                        // offset plus this body's length, e.g. 1000 on disk plus a Content-Length
                        // of 4000 gives 5000; if neither is available, the total is unknown.
                        total = (cr != null && cr.HasLength) ? cr.Length : (resp.Content.Headers.ContentLength.HasValue ? existing + resp.Content.Headers.ContentLength.Value : (long?)null);
                    }
                    else if (code == 416)
                    {
                        // Un 416 casi siempre es un .part de un tamaño que no
                        // existe. Se borra; el siguiente intento es un 200 sano.
                        var cr = resp.Content.Headers.ContentRange;
                        // The complete size comes from Content-Range when present, else from the
                        // caller's expected size.
                        long? len = (cr != null && cr.HasLength) ? cr.Length : expectedSize;
                        // A size equal to the .part length means the .part is already complete. It
                        // is returned as is, and the caller renames it.
                        if (len.HasValue && len.Value == existing)
                        {
                            // ya estaba entero
                            return new OnceResult { Bytes = existing, Resumed = true };
                        }
                        File.Delete(partPath);
                        throw new DownloadException(DownloadErrorKind.Transient, url, code, "416 con .part de " + existing + " B (se reinicia)", null);
                    }
                    else if (code == 404)
                    {
                        // NotFound is the only kind that DownloadCoreAsync counts toward ending
                        // all rounds.
                        throw new DownloadException(DownloadErrorKind.NotFound, url, code, "404 " + url, null);
                    }
                    else if (code >= 500 || code == 408 || code == 429)
                    {
                        // Server errors, request timeout and rate limiting are Transient.
                        throw new DownloadException(DownloadErrorKind.Transient, url, code, code + " " + resp.ReasonPhrase, null);
                    }
                    else
                    {
                        // Other statuses are typed Other, but DownloadCoreAsync still moves on to
                        // the next mirror for them, just as for Transient.
                        throw new DownloadException(DownloadErrorKind.Other, url, code, code + " " + resp.ReasonPhrase, null);
                    }

                    // Timing and byte counters cover this response only. Speed uses sessionBytes,
                    // so previously resumed bytes do not inflate it.
                    var sw = Stopwatch.StartNew();
                    long received = existing;
                    long sessionBytes = 0;
                    double speed = 0;
                    double lastT = 0;
                    long lastB = 0;
                    TimeSpan lastReport = TimeSpan.Zero;
                    var p = new DownloadProgress { Url = url, Resumed = append, TotalBytes = total, BytesReceived = received };
                    // The first report shows the resumed offset before any body byte arrives.
                    if (progress != null) progress.Report(p);

                    var buffer = new byte[BufferSize];
                    // Append continues an accepted 206, while Create truncates for a 200; the file
                    // is held exclusively until the loop ends.
                    using (var body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var file = new FileStream(partPath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                    {
                        for (;;)
                        {
                            // Re-arming before each read is the stall watchdog: the linked token
                            // fires only if one read waits longer than ReadTimeout.
                            cts.CancelAfter(ReadTimeout);
                            int n;
                            try { n = await body.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false); }
                            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                            {
                                throw new DownloadException(DownloadErrorKind.Transient, url, code, "timeout de lectura tras " + received + " B", null);
                            }
                            // A read of zero marks the end of the body; completeness is checked
                            // after the loop.
                            if (n <= 0) break;
                            // The rate limiter is awaited per chunk before writing, so throttling
                            // is applied to the bytes written.
                            if (Limiter != null) await Limiter.WaitAsync(n, ct).ConfigureAwait(false);
                            await file.WriteAsync(buffer, 0, n, ct).ConfigureAwait(false);
                            received += n;
                            sessionBytes += n;
                            var now = sw.Elapsed;
                            // Reports at most once every 200 ms.
                            if (progress != null && now - lastReport >= ProgressInterval)
                            {
                                double dt = now.TotalSeconds - lastT;
                                if (dt > 0)
                                {
                                    double inst = (sessionBytes - lastB) / dt;
                                    // Exponential smoothing with weight 0.3 on the newest sample.
                                    // A prior 1000 B/s and a new sample of 2000 B/s give 1300 B/s;
                                    // the first sample is taken as is.
                                    speed = speed <= 0 ? inst : (speed * 0.7 + inst * 0.3);
                                }
                                lastT = now.TotalSeconds; lastB = sessionBytes; lastReport = now;
                                // Eta is the remaining bytes divided by the smoothed speed. It is
                                // null when the total is unknown or no speed has been measured
                                // yet.
                                progress.Report(new DownloadProgress { Url = url, Resumed = append, TotalBytes = total, BytesReceived = received, BytesPerSecond = speed,
                                    Eta = (total.HasValue && speed > 0) ? TimeSpan.FromSeconds((total.Value - received) / speed) : (TimeSpan?)null });
                            }
                        }
                        await file.FlushAsync(ct).ConfigureAwait(false);
                    }

                    // A short body keeps the .part, so the next attempt resumes with a Range
                    // request from where this one stopped.
                    if (total.HasValue && received < total.Value)
                    {
                        throw new DownloadException(DownloadErrorKind.Transient, url, code, "descarga incompleta " + received + "/" + total.Value + " B", null);
                    }
                    // Checked against the caller's size, even when the server reported none.
                    if (expectedSize.HasValue && received != expectedSize.Value)
                    {
                        // Tamaño distinto del esperado: el .part no sirve. Se
                        // borra y se reinicia; jamás se consolida.
                        File.Delete(partPath);
                        throw new DownloadException(DownloadErrorKind.Transient, url, code, "tamaño inesperado " + received + " != " + expectedSize.Value, null);
                    }

                    // Final report: the total falls back to received so Fraction reads 1, the
                    // speed is the session average, and Eta is zero.
                    double sec = sw.Elapsed.TotalSeconds;
                    if (progress != null)
                        progress.Report(new DownloadProgress { Url = url, Resumed = append, TotalBytes = total ?? received, BytesReceived = received,
                            BytesPerSecond = sec > 0 ? (sessionBytes / sec) : 0, Eta = TimeSpan.Zero });
                    return new OnceResult { Bytes = received, Resumed = append };
                }
            }
        }
    }
}
