/*
 * Downloads each planned file as a bzip2 archive through a pool of worker tasks, decompresses it
 * to a temp file while computing size and CRC32, checks both against the manifest entry and
 * atomically swaps the result over the destination. Files whose destination is in use are set
 * aside and swapped again in one pass after a delay. Only if nothing failed and nothing was
 * cancelled are obsolete files deleted; forgotten entries are dropped unless cancelled, and
 * adopted skips are recorded before the applied manifest is saved. All progress counters are
 * fields guarded by one lock and are turned into throttled snapshots for the caller's progress
 * sink.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Diag;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    public sealed class UpdateApplier
    {
        private readonly HttpDownloader _http;
        private readonly PatchChannel _channel;
        private readonly ClientPaths _paths;
        private readonly AppliedManifest _applied;
        private readonly Journal _journal;
        private readonly Log _log;
        /// <summary>
        /// Non-forced reports arriving less than 250 ms after the previous one are dropped by
        /// Report.
        /// </summary>
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// Number of successful commits between periodic saves of the applied manifest: with 50,
        /// the 50th, 100th and later commits trigger a save, and the final save in ApplyAsync
        /// covers the remainder.
        /// </summary>
        public int SaveEvery { get; set; } = 50;
        /// <summary>
        /// Wait before the retry pass for in-use files; it is cancellable through the token passed
        /// to ApplyAsync.
        /// </summary>
        public TimeSpan InUseRetryDelay { get; set; } = TimeSpan.FromSeconds(2);

        public UpdateApplier(HttpDownloader http, PatchChannel channel, ClientPaths paths,
                             AppliedManifest applied, Journal journal, Log log = null)
        {
            _http = http; _channel = channel; _paths = paths;
            _applied = applied; _journal = journal; _log = log;
            // Defaults to the downloader's own concurrency; ApplyAsync clamps it to between 1 and
            // the number of downloads.
            Concurrency = http.Concurrency;
        }

        /// <summary>Nº de descargas concurrentes.</summary>
        public int Concurrency { get; set; }

        // ------------------------------------------------------------------
        // Estado de UI
        // ------------------------------------------------------------------

        private readonly object _gate = new object();
        /// <summary>
        /// Restarted by each ApplyAsync call; it drives the report throttle, the speed samples and
        /// the elapsed time in the result.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();

        // Por ítem en vuelo: bytes originales descargados + bytes red
        private readonly Dictionary<int, double> _inflight = new Dictionary<int, double>();
        /// <summary>
        /// Last network byte count seen per in-flight item index; OnFileProgress ignores callbacks
        /// whose index is missing here.
        /// </summary>
        private readonly Dictionary<int, long> _netByItem = new Dictionary<int, long>();

        /// <summary>
        /// Grows by the manifest size of each item that finishes successfully; failed items add to
        /// _errors instead.
        /// </summary>
        private long _doneOriginal;          // originales de ítems cerrados
        private long _netTotal;
        private int _filesDone;
        private int _errors;
        private int _active;
        /// <summary>
        /// Exponential moving averages in bytes per second, one for network bytes and one for
        /// uncompressed bytes.
        /// </summary>
        private double _netSpeed, _origSpeed;
        private double _lastSampleT;
        private long _lastSampleNet, _lastSampleOrig;
        private string _currentFile;
        private UpdatePhase _phase;
        /// <summary>
        /// MinValue means no report has been made yet; the first Report in ApplyAsync is forced, so
        /// the throttle comparison is skipped for it.
        /// </summary>
        private TimeSpan _lastReport = TimeSpan.MinValue;
        private IProgress<UpdateProgress> _progress;
        private int _sinceSave;
        /// <summary>
        /// Incremented with Interlocked because workers commit concurrently; it becomes
        /// ApplyResult.Applied.
        /// </summary>
        private int _appliedCounter;

        // ------------------------------------------------------------------
        // Ciclo principal
        // ------------------------------------------------------------------

        public async Task<ApplyResult> ApplyAsync(UpdatePlan plan, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            var result = new ApplyResult { SelfUpdatePending = plan.SelfUpdatePending };
            _progress = progress;
            _clock.Restart();

            // Reset UI
            lock (_gate)
            {
                // All counters are instance fields, so each call starts by clearing what the
                // previous run left.
                _inflight.Clear(); _netByItem.Clear();
                _doneOriginal = _netTotal = 0;
                _filesDone = _errors = _active = 0;
                _netSpeed = _origSpeed = 0; _lastSampleT = 0; _lastSampleNet = _lastSampleOrig = 0;
                _lastReport = TimeSpan.MinValue; _currentFile = null;
                _sinceSave = 0; _appliedCounter = 0;
                _phase = UpdatePhase.Preparing;
            }

            // TmpDir must exist before workers write archives and temp files into it.
            Directory.CreateDirectory(_paths.TmpDir);
            Directory.CreateDirectory(_paths.StateDir);

            long bytesTotal = plan.DownloadBytes;
            int filesTotal = plan.Downloads.Count;
            // Forced so the caller sees the totals before any download starts.
            Report(bytesTotal, filesTotal, force: true);

            // --- Fase de descargas ---
            var queue = new ConcurrentQueue<KeyValuePair<int, PlanItem>>();
            // The key is the item's position in the plan; it identifies the item in the in-flight
            // dictionaries and in temp file names.
            for (int i = 0; i < plan.Downloads.Count; i++)
                queue.Enqueue(new KeyValuePair<int, PlanItem>(i, plan.Downloads[i]));

            var deferred = new ConcurrentBag<Deferred>();
            var errors = new ConcurrentBag<ApplyError>();
            bool cancelled = false;

            lock (_gate) _phase = UpdatePhase.Downloading;

            // Example: Concurrency 4 with 2 downloads gives 2 workers; 0 downloads or Concurrency
            // 0 still gives 1 worker.
            int workers = Math.Max(1, Math.Min(Concurrency, Math.Max(1, plan.Downloads.Count)));

            var tasks = new List<Task>(workers);
            for (int w = 0; w < workers; w++)
            {
                // Each worker drains the shared queue until it is empty; CancellationToken.None
                // keeps Task.Run itself from being cancelled, and the token is checked between
                // items instead.
                tasks.Add(Task.Run(async () =>
                {
                    while (queue.TryDequeue(out var job))
                    {
                        if (ct.IsCancellationRequested) { cancelled = true; break; }
                        try
                        {
                            await ProcessDownloadAsync(job.Key, job.Value, bytesTotal, filesTotal, deferred, errors, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        {
                            // Only a cancellation from the caller's token stops the worker; any
                            // other exception is recorded as an Io error and the worker moves to
                            // the next item.
                            cancelled = true; break;
                        }
                        catch (Exception ex)
                        {
                            _log?.Error($"error inesperado aplicando {job.Value.Entry.Path}", ex);
                            errors.Add(new ApplyError(job.Value.Entry, ApplyErrorKind.Io, Log.Describe(ex)));
                            // Finishing the failed item keeps FilesDone and Active consistent with
                            // the items actually processed.
                            FinishItem(job.Key, job.Value.Entry, bytesTotal, filesTotal, ok: false);
                        }
                    }
                }, CancellationToken.None));
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
            // Catches a cancellation that arrived after the last item was dequeued.
            if (ct.IsCancellationRequested) cancelled = true;

            // --- Pasada de reintentos: sólo ficheros “en uso” / locked ---
            if (!cancelled && deferred.Count > 0)
            {
                lock (_gate) _phase = UpdatePhase.Retrying;
                Report(bytesTotal, filesTotal, force: true);
                // If the delay is cancelled, the loop below only deletes the remaining temp files.
                try { await Task.Delay(InUseRetryDelay, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { cancelled = true; }

                foreach (var d in deferred)
                {
                    if (cancelled) { TryDelete(d.TmpPath); continue; }
                    // Deferred items had Active decremented when set aside, so it is raised again
                    // here and lowered by FinishItem.
                    lock (_gate) { _active++; _currentFile = d.Item.Entry.Path; }
                    try
                    {
                        AtomicFile.Replace(d.TmpPath, _paths.Resolve(d.Item.Entry.Path));
                        CommitApplied(d.Item.Entry, d.Index, bytesTotal, filesTotal);
                    }
                    catch (AtomicFile.ReplaceException rex) when (rex.IsInUse)
                    {
                        // The message asks the user to close the program that holds the file and
                        // run the update again.
                        string why = "archivo en uso (¿juego abierto?): cierra GrandFantasia.exe y vuelve a actualizar (" + rex.Message + ")";
                        _log?.Error(d.Item.Entry.Path + ": " + why, null);
                        errors.Add(new ApplyError(d.Item.Entry, ApplyErrorKind.FileInUse, why));
                        TryDelete(d.TmpPath);
                        FinishItem(d.Index, d.Item.Entry, bytesTotal, filesTotal, ok: false);
                    }
                    catch (Exception ex)
                    {
                        _log?.Error(d.Item.Entry.Path + ": " + ex.Message, null);
                        errors.Add(new ApplyError(d.Item.Entry, ApplyErrorKind.Io, ex.Message));
                        TryDelete(d.TmpPath);
                        FinishItem(d.Index, d.Item.Entry, bytesTotal, filesTotal, ok: false);
                    }
                }
            }
            else
            {
                // When cancelled or nothing was deferred, any deferred temp files are simply
                // removed.
                foreach (var d in deferred) TryDelete(d.TmpPath);
            }

            int errorCount = errors.Count;
            // errorCount is taken before the delete phase and the final save, which can add
            // further errors.
            bool fullSuccess = !cancelled && errorCount == 0;

            // --- Borrados (sólo con la plan entera aplicada) ---
            if (!fullSuccess && plan.Deletes.Count > 0)
                _log?.Warn("no se borra nada (" + plan.Deletes.Count + " pendientes): " +
                           (cancelled ? "actualización cancelada" : errorCount + " error(es) en la descarga/aplicación"));

            if (fullSuccess)
            {
                lock (_gate) _phase = UpdatePhase.Deleting;
                Report(bytesTotal, filesTotal, force: true);

                // A cancellation here sets cancelled, which later skips the forget step, the
                // journal reset and temp cleanup.
                foreach (var pending in plan.Deletes)
                {
                    if (ct.IsCancellationRequested) { cancelled = true; break; }
                    string p = _paths.Resolve(pending.Entry.Path);
                    try
                    {
                        if (File.Exists(p))
                        {
                            // Clearing attributes removes a read-only flag that would make
                            // File.Delete fail.
                            File.SetAttributes(p, FileAttributes.Normal);
                            File.Delete(p);
                            _journal.Delete(pending.Entry.Path);
                            result.Deleted++;
                            _log?.Info("borrado " + pending.Entry.Path + " (ya no está en el manifest)");
                        }
                        // The entry leaves the applied manifest even when the file was already
                        // absent.
                        _applied.Remove(pending.Entry.Key);
                    }
                    catch (Exception ex)
                    {
                        _log?.Warn("no se pudo borrar " + pending.Entry.Path + ": " + ex.Message);
                        errors.Add(new ApplyError(pending.Entry, ApplyErrorKind.Io, "borrar: " + ex.Message));
                    }
                }
            }

            // forget:1 (p. ej. settingsXXX): sólo se desapunta, no se toca
            if (!cancelled)
                foreach (var fgt in plan.Forget)
                {
                    // Forgotten entries are only removed from the applied manifest; their files
                    // stay on disk.
                    _applied.Remove(fgt.Entry.Key);
                    result.Forgotten++;
                }

            // --- Skips: adopción defensiva al applied_manifest ---
            foreach (var s in plan.Skips)
                if (s.AdoptIntoApplied)
                {
                    // Adoption runs even after cancellation, since it only records entries and
                    // touches no files.
                    _applied.Set(s.Entry);
                    result.Adopted++;
                }

            lock (_gate) _phase = UpdatePhase.Finalizing;
            Report(bytesTotal, filesTotal, force: true);

            // A failed save is recorded as an error but does not mark the run as cancelled.
            try { _applied.Save(); }
            catch (Exception ex)
            {
                _log?.Error("no se pudo guardar applied_manifest.txt", ex);
                errors.Add(new ApplyError(new ManifestEntry(@"\launcher\state\applied_manifest.txt", "0", 0, 0), ApplyErrorKind.Io, ex.Message));
            }

            result.Errors.AddRange(errors);
            result.Applied = _appliedCounter;
            result.Cancelled = cancelled;

            if (!cancelled)
            {
                // Journal reset and temp cleanup run only for uncancelled runs, so a cancelled run
                // leaves both in place.
                _journal.Reset();               // todo aplicado o sustituido
                CleanTmpDir();

                // deletes.ini: SÓLO si la pasada ha sido completa.
                if (plan.HasDeletesIni && errors.Count == 0)
                {
                    foreach (var rel in DeletesIni.Apply(_paths, _log))
                        result.DeletesIniRemoved.Add(rel);
                }
                else if (plan.HasDeletesIni)
                    _log?.Warn("deletes.ini: no se aplica (" + errors.Count + " error(es) en esta pasada)");
            }

            lock (_gate)
            {
                // Clamps the network total to zero or more before it goes into the result.
                _netTotal = Math.Max(_netTotal, 0);
                result.NetworkBytes = _netTotal;
                _phase = UpdatePhase.Done;
            }
            result.Elapsed = _clock.Elapsed;
            // Final forced report carries the Done phase.
            Report(bytesTotal, filesTotal, force: true);

            _log?.Info("update: " + result.Summary());
            return result;
        }

        // ------------------------------------------------------------------
        // Descarga + verificación + extracción de un ítem
        // ------------------------------------------------------------------

        private async Task ProcessDownloadAsync(int index, PlanItem item, long bytesTotal, int filesTotal,
                                                ConcurrentBag<Deferred> deferred, ConcurrentBag<ApplyError> errors,
                                                CancellationToken ct)
        {
            var e = item.Entry;
            // Both temp names share one base from TmpBase, so the archive and its extracted file
            // sit together in TmpDir.
            string bz2Path = TmpBase(index, e) + ".bz2";
            string tmpPath = TmpBase(index, e) + ".tmp";
            string dest = _paths.Resolve(e.Path);

            lock (_gate)
            {
                _active++;
                _currentFile = e.Path;
                _inflight[index] = 0;
                _netByItem[index] = 0;
            }

            // journal:begin antes de tocar nada (crash-safety)
            _journal.Begin(e.Path, e.Crc32);

            try
            {
                // At most two passes: a failed decompression or a size/CRC mismatch deletes the
                // files and starts the second pass, while a download error fails the item at once.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // ---- descarga ----
                    // A second pass downloads again from byte 0, so its network count starts over.
                    lock (_gate) _netByItem[index] = 0;
                    // Progress<T> invokes its handler through the captured synchronization context
                    // or the thread pool, so callbacks may arrive after FinishItem; OnFileProgress
                    // ignores those.
                    var progress = new Progress<DownloadProgress>(p =>
                        OnFileProgress(index, e, p, bytesTotal, filesTotal));

                    try
                    {
                        // expectedSize is null, so the downloader is given no length to check
                        // against.
                        await _http.DownloadToFileAsync(
                            m => _channel.BuildFileUrl(m, e.Path),
                            bz2Path, expectedSize: null,
                            progress: progress, ct: ct).ConfigureAwait(false);
                    }
                    catch (DownloadException dex)
                    {
                        // Only HTTP status failures keep their own kind; every other download
                        // failure is reported as Network.
                        var kind = dex.Kind == DownloadErrorKind.HttpStatus ? ApplyErrorKind.HttpStatus : ApplyErrorKind.Network;
                        _log?.Error(e.Path + ": " + dex.Message, null);
                        errors.Add(new ApplyError(e, kind, dex.Message));
                        FinishItem(index, e, bytesTotal, filesTotal, ok: false);
                        TryDelete(bz2Path);
                        return;
                    }

                    // ---- descomprimir + CRC + tamaño ----
                    long sz; uint crc;
                    try
                    {
                        Extract(bz2Path, tmpPath, out sz, out crc);
                    }
                    catch (Exception ex)
                    {
                        _log?.Warn(e.Path + ": bunzip2 falló (" + ex.Message + ")" + (attempt == 0 ? ", se vuelve a descargar" : ""));
                        TryDelete(bz2Path);
                        // Also removes a possible .part file left beside the archive.
                        TryDelete(bz2Path + ".part");       // bz mal podría quedarse con .part
                        TryDelete(tmpPath);
                        if (attempt == 0) continue;         // una reintentada
                        errors.Add(new ApplyError(e, ApplyErrorKind.CrcMismatch, "bunzip2: " + ex.Message));
                        FinishItem(index, e, bytesTotal, filesTotal, ok: false);
                        return;
                    }

                    // The archive is no longer needed once extraction has succeeded.
                    TryDelete(bz2Path);

                    // Example: manifest size 1000 with local size 998 fails here; on the first
                    // attempt the item is downloaded again, on the second it becomes a CrcMismatch
                    // error.
                    if (sz != e.Size || crc != e.Crc32)
                    {
                        _log?.Warn(e.Path + ": crc/size no cuadra (local " + sz + "/" + crc + " vs manifest " + e.Size + "/" + e.Crc32 + ")" + (attempt == 0 ? ", se vuelve a descargar" : ""));
                        TryDelete(tmpPath);
                        if (attempt == 0) continue;
                        errors.Add(new ApplyError(e, ApplyErrorKind.CrcMismatch,
                            "crc check error: local " + crc + " (size " + sz + ") vs manifest " + e.Crc32 + " (size " + e.Size + ")"));
                        FinishItem(index, e, bytesTotal, filesTotal, ok: false);
                        return;
                    }

                    // ---- swap atómico en mismo directorio ----
                    try
                    {
                        AtomicFile.Replace(tmpPath, dest);
                    }
                    catch (AtomicFile.ReplaceException rex) when (rex.IsInUse)
                    {
                        _log?.Warn(e.Path + ": destino en uso, se reintenta al final");
                        // The verified temp file is kept for the retry pass; the item is not
                        // finished, so FilesDone stays unchanged until that pass.
                        deferred.Add(new Deferred(index, item, tmpPath));
                        lock (_gate) _active--;    // éste sigue contando como hecho al final
                        return;
                    }
                    catch (Exception ex)
                    {
                        _log?.Error(e.Path + ": no se pudo aplicar: " + ex.Message, null);
                        errors.Add(new ApplyError(e, ApplyErrorKind.Io, ex.Message));
                        TryDelete(tmpPath);
                        FinishItem(index, e, bytesTotal, filesTotal, ok: false);
                        return;
                    }

                    CommitApplied(e, index, bytesTotal, filesTotal);
                    return;
                }
            }
            catch (OperationCanceledException)
            {
                // Only the temp file is removed and Active lowered, without FinishItem; the
                // rethrow lets the worker stop its loop.
                TryDelete(tmpPath);
                lock (_gate) _active--;
                throw;
            }
        }

        /// <summary>
        /// Order: journal commit, applied-manifest entry, counters, progress, then an optional save
        /// outside the lock so disk I/O does not hold _gate.
        /// </summary>
        private void CommitApplied(ManifestEntry e, int index, long bytesTotal, int filesTotal)
        {
            _journal.Commit(e.Path);
            _applied.Set(e);
            bool saveNow;
            lock (_gate)
            {
                _sinceSave++;
                // The counter is reset under the lock, so exactly one of concurrent commits
                // triggers each periodic save.
                saveNow = _sinceSave >= SaveEvery;
                if (saveNow) _sinceSave = 0;
            }
            Interlocked.Increment(ref _appliedCounter);
            FinishItem(index, e, bytesTotal, filesTotal, ok: true);
            if (saveNow)
                try { _applied.Save(); } catch (Exception ex) { _log?.Warn("guardado periódico de applied_manifest falló: " + ex.Message); }
        }

        // ------------------------------------------------------------------
        // bunzip2 + CRC32 en un único paso
        // ------------------------------------------------------------------

        private static void Extract(string bz2Path, string tmpPath, out long size, out uint crc)
        {
            // Size and CRC start at zero and are updated chunk by chunk over the decompressed
            // bytes, read up to 64 KiB at a time.
            size = 0;
            crc = 0;
            var buf = new byte[64 * 1024];
            using (var src = new FileStream(bz2Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            using (var dec = Bzip2Util.OpenDecompress(src))
            using (var dst = new FileStream(tmpPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                int n;
                while ((n = dec.Read(buf, 0, buf.Length)) > 0)
                {
                    dst.Write(buf, 0, n);
                    crc = Crc32Util.Update(crc, buf, 0, n);
                    size += n;
                }
                // Flush(true) asks for the data to reach disk before the caller swaps the file
                // into place.
                dst.Flush(true);
            }
        }

        // ------------------------------------------------------------------
        // Progreso
        // ------------------------------------------------------------------

        private string TmpBase(int index, ManifestEntry e)
        {
            // The CRC32 of the UTF-8 entry key in eight lowercase hex digits, then the plan index:
            // a hash of 0x0000ab12 at index 7 gives 0000ab12_7.
            string key = Crc32Util.Compute(System.Text.Encoding.UTF8.GetBytes(e.Key)).ToString("x8", CultureInfo.InvariantCulture);
            return Path.Combine(_paths.TmpDir, key + "_" + index.ToString(CultureInfo.InvariantCulture));
        }

        private void OnFileProgress(int index, ManifestEntry e, DownloadProgress p, long bytesTotal, int filesTotal)
        {
            lock (_gate)
            {
                // The index is removed by FinishItem, so a late callback for a finished item
                // returns without touching the totals.
                if (_netByItem.TryGetValue(index, out long last))
                {
                    // Example: last 1000 and received 1500 adds 500; if received drops to 800,
                    // nothing is added and 1000 is kept.
                    long d = p.BytesReceived - last;
                    if (d > 0) _netTotal += d;
                    _netByItem[index] = Math.Max(last, p.BytesReceived);
                }
                else return;
                // A null Fraction counts as 0; the in-flight estimate is fraction times
                // uncompressed size, so 0.25 of 4,000,000 gives 1,000,000.
                double frac = p.Fraction ?? 0;
                _inflight[index] = frac * e.Size;     // decompresión ≈ cliente
                _currentFile = e.Path;
            }
            Report(bytesTotal, filesTotal, force: false);
        }

        private void FinishItem(int index, ManifestEntry e, long bytesTotal, int filesTotal, bool ok)
        {
            lock (_gate)
            {
                // Removing the index drops the partial estimate; on success _doneOriginal then
                // gains the full entry size instead.
                _inflight.Remove(index);
                _netByItem.Remove(index);
                _active--;
                _filesDone++;
                if (ok) _doneOriginal += e.Size; else _errors++;
            }
            Report(bytesTotal, filesTotal, force: true);
        }

        private void Report(long bytesTotal, int filesTotal, bool force)
        {
            var cb = _progress;
            if (cb == null) return;
            UpdateProgress snap;
            lock (_gate)
            {
                TimeSpan now = _clock.Elapsed;
                // Forced reports bypass the 250 ms throttle; unforced ones inside it return
                // without a snapshot.
                if (!force && now - _lastReport < ProgressInterval) return;
                double t = now.TotalSeconds;
                double dt = t - _lastSampleT;
                // Speeds are resampled at most every 0.5 s: 500,000 new bytes over 0.5 s give
                // 1,000,000 B/s, blended with a previous 800,000 as 560,000 + 300,000 = 860,000.
                if (dt >= 0.5)
                {
                    double ns = (_netTotal - _lastSampleNet) / dt;
                    _netSpeed = _netSpeed <= 0 ? ns : _netSpeed * 0.7 + ns * 0.3;
                    long orig = _doneOriginal + InflightSum();
                    double os = (orig - _lastSampleOrig) / dt;
                    _origSpeed = _origSpeed <= 0 ? os : _origSpeed * 0.7 + os * 0.3;
                    _lastSampleT = t; _lastSampleNet = _netTotal; _lastSampleOrig = orig;
                }
                _lastReport = now;
                // BytesDone is clamped to bytesTotal, since in-flight estimates can overshoot.
                long done = _doneOriginal + InflightSum();
                snap = new UpdateProgress
                {
                    Phase = _phase,
                    CurrentFile = _currentFile,
                    FilesDone = _filesDone,
                    FilesTotal = filesTotal,
                    BytesDone = Math.Min(done, bytesTotal),
                    BytesTotal = bytesTotal,
                    BytesPerSecond = _netSpeed,
                    Eta = (_origSpeed > 0 && bytesTotal > done) ? TimeSpan.FromSeconds((bytesTotal - done) / _origSpeed) : (TimeSpan?)null,
                    Errors = _errors,
                    Active = _active,
                };
            }
            // The snapshot is built under the lock and delivered outside it; exceptions from the
            // callback are swallowed so they cannot end the update.
            try { cb.Report(snap); } catch { /* no dejes morir el update por la UI */ }
        }

        private long InflightSum()
        {
            double s = 0;
            foreach (var kv in _inflight) s += kv.Value;
            // The in-flight estimates are summed as doubles and truncated to whole bytes.
            return (long)s;
        }

        private void CleanTmpDir()
        {
            try
            {
                if (!Directory.Exists(_paths.TmpDir)) return;
                // Only files directly in TmpDir are removed; any failure is ignored.
                foreach (var f in Directory.GetFiles(_paths.TmpDir)) TryDelete(f);
            }
            catch { }
        }

        private static void TryDelete(string path)
        {
            try
            {
                // Attributes are reset first so a read-only file can still be deleted; failures
                // are ignored.
                if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); }
            }
            catch { }
        }

        /// <summary>
        /// A verified temp file waiting for its in-use destination, with the plan index and item
        /// needed to finish it in the retry pass.
        /// </summary>
        private sealed class Deferred
        {
            public Deferred(int index, PlanItem item, string tmpPath)
            { Index = index; Item = item; TmpPath = tmpPath; }
            public int Index { get; }
            public PlanItem Item { get; }
            public string TmpPath { get; }
        }
    }
}
