/*
 * Downloads the packed `.gfb` blocks listed in an update plan and writes them into the client's
 * `.pkg` containers through `PkgWriter`. `ApplyAsync` first runs refusal gates, then has a fixed
 * pool of workers drain one shared queue into a temporary folder, then checks every block before
 * the package is opened. Any download or check error cancels the whole write. `PackedVerifier` is
 * a separate offline pass over the loaded `pkg.idx` that sorts each channel row into ok, missing,
 * mismatched or unusable, and collects the keys a repair would need. `PkgSignatureResult` carries
 * the index comparison that can make `ApplyAsync` refuse before it downloads anything.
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
using Launcher.Core.Lang;
using Launcher.Core.Net;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;

namespace Launcher.Core.Update
{
    /// <summary>
    /// Aplica las filas empaquetadas (bloques <c>.gfb</c>) sobre el paquete <c>.pkg</c>.
    ///
    /// <para>Toda la validación de una tanda se hace antes de tocar disco: si cualquier
    /// bloque no baja o no valida, ningún <c>.pkg</c> se modifica.</para>
    /// </summary>
    public sealed class PackedApplier
    {
        /// <summary>
        /// Bloques que el canal no tiene (404) a partir de los cuales se deja de bajar y se rechaza la
        /// tanda: la instalación no es la que el canal parchea.
        /// </summary>
        public const int MaxNotFoundBeforeRefuse = 3;

        /// <summary>
        /// Divergencia mínima de un empaquetado respecto al canal para sospechar que la instalación es
        /// de otro zip: por debajo de esto lo normal es el desfase de unas cuantas filas de size/crc.
        /// </summary>
        public const int MinDivergenceRows = 500;

        /// <summary>Misma sospecha por porcentaje de filas divergentes sobre el total del canal.</summary>
        public const double MinDivergenceFraction = 0.25;

        private readonly HttpDownloader _http;
        private readonly PatchChannel _channel;
        private readonly ClientPaths _paths;
        private readonly Log? _log;

        /// <summary>
        /// `Concurrency` starts at the downloader's own value and can be changed before
        /// `ApplyAsync` is called; it is only read when the worker count is computed.
        /// </summary>
        public PackedApplier(HttpDownloader http, PatchChannel channel, ClientPaths paths, Log? log = null)
        {
            _http = http;
            _channel = channel;
            _paths = paths;
            _log = log;
            Concurrency = http.Concurrency;
        }

        public int Concurrency { get; set; }

        /// <summary>Carpeta de trabajo de los bloques, dentro de la carpeta temporal.</summary>
        public string BlocksDir => Path.Combine(_paths.TmpDir, "pkg");

        /// <summary>
        /// Indica si hay tantas filas empaquetadas que bajar que la instalación parece de otro zip.
        /// </summary>
        public static bool LooksLikeWrongBaseline(int packedDownloads, int packedRows, out string why)
        {
            why = string.Empty;
            // Both thresholds must hold. With 400 of 500 rows the result is false even at 80 %,
            // because 400 < 500. With 600 of 10000 it is also false, because 0.06 < 0.25. With 600
            // of 2000 it returns true and builds "600 de 2000 rutas empaquetadas (30.0 %) ...".
            if (packedRows <= 0 || packedDownloads < MinDivergenceRows) return false;
            double fraction = (double)packedDownloads / packedRows;
            if (fraction < MinDivergenceFraction) return false;
            why = packedDownloads + " de " + packedRows + " rutas empaquetadas (" +
                (fraction * 100.0).ToString("0.0", CultureInfo.InvariantCulture) +
                " %) no coinciden con el paquete de esta instalación";
            return true;
        }

        /// <summary>
        /// Descarga y aplica las filas empaquetadas del plan.
        /// </summary>
        public async Task<PackedApplyResult> ApplyAsync(UpdatePlan plan, PkgSignatureResult? signature,
            IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            var result = new PackedApplyResult();
            var swatch = Stopwatch.StartNew();
            var items = plan.PackedDownloads;
            // An empty plan returns a result with no errors and nothing downloaded, before the
            // signature gate, the game check or any folder is touched.
            if (items.Count == 0) { result.Elapsed = swatch.Elapsed; return result; }

            // The refusal gates run in order: index signature, divergence, running game. All of
            // them return before the blocks folder is created, so a refused batch leaves nothing
            // on disk.
            if (signature != null && signature.BlocksRefused)
            {
                result.Refused = true;
                result.RefusedReason = "el pkg.idx de esta instalación no es el del zip de referencia y el paquete está sin parchear (" +
                    signature.Detail + "): reinstala el cliente desde el zip";
                result.RefusedText = Msg.PkgSignature(result.RefusedReason);
                _log?.Error("pkg: " + result.RefusedReason);
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            if (LooksLikeWrongBaseline(items.Count, plan.PackedRows, out string why))
            {
                result.Refused = true;
                result.RefusedReason = why + ": el canal no publica un bloque por cada ruta, reinstala el cliente desde el zip";
                // No division by zero is possible here: `LooksLikeWrongBaseline` only returns true
                // when `PackedRows` is greater than zero.
                result.RefusedText = Msg.PkgPaths(result.RefusedReason, items.Count, plan.PackedRows,
                    ((double)items.Count / plan.PackedRows * 100.0).ToString("0.0", CultureInfo.InvariantCulture));
                _log?.Error("pkg: " + result.RefusedReason);
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            // A running game is reported as a `FileInUse` error against the first item, not as a
            // refusal. So `Refused` stays false and the caller sees an ordinary failed batch.
            if (PkgWriter.IsGameRunning(_paths.GameDir))
            {
                result.Errors.Add(new ApplyError(items[0].Entry, ApplyErrorKind.FileInUse,
                    "GrandFantasia.exe está corriendo: no se toca el paquete con el juego abierto"));
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            Directory.CreateDirectory(BlocksDir);
            // The folder is emptied at the start so that the only blocks it holds are those this
            // batch writes under its own index-suffixed names.
            CleanBlocksDir();

            long bytesTotal = 0;
            // `bytesTotal` sums the manifest sizes and is only used as the progress denominator.
            // `BytesDone` during download comes from the bytes the downloader reports, so the two
            // need not meet at the end.
            foreach (var it in items) bytesTotal += it.Entry.Size;

            var errors = new ConcurrentBag<ApplyError>();
            var files = new ConcurrentDictionary<int, string>();
            int notFound = 0, done = 0;
            long networkBytes = 0;
            var queue = new ConcurrentQueue<KeyValuePair<int, PlanItem>>();
            // Each queued job carries its position in `items`. Block file names and the `files`
            // map are keyed by that position, which lets the validation loop below walk the batch
            // in plan order.
            for (int k = 0; k < items.Count; k++) queue.Enqueue(new KeyValuePair<int, PlanItem>(k, items[k]));
            bool cancelled = false;

            // Clamps the pool: with `Concurrency` 8 and 3 items there are 3 workers, and with a
            // zero or negative `Concurrency` there is still 1.
            int workers = Math.Max(1, Math.Min(Concurrency, items.Count));
            var tasks = new List<Task>(workers);
            for (int i = 0; i < workers; i++)
            {
                // `CancellationToken.None` makes every worker start even if `ct` is already
                // cancelled. The loop checks `ct` itself, so a worker that starts late simply
                // exits.
                tasks.Add(Task.Run(async () =>
                {
                    while (queue.TryDequeue(out var job))
                    {
                        // A worker stops taking jobs once the shared 404 counter reaches the limit
                        // or cancellation is requested. Jobs still in the queue are neither
                        // downloaded nor reported as errors.
                        if (ct.IsCancellationRequested || Volatile.Read(ref notFound) >= MaxNotFoundBeforeRefuse)
                            break;

                        var e = job.Value.Entry;
                        // The name is the CRC-32 of the UTF-8 key as eight lowercase hex digits
                        // plus the job position. For example, CRC 0x1A2B3C4D at position 7 gives
                        // `1a2b3c4d_7.gfb`. The suffix keeps names distinct when two keys share a
                        // CRC.
                        string dest = Path.Combine(BlocksDir, Crc32Util.Compute(System.Text.Encoding.UTF8.GetBytes(e.Key)).ToString("x8", CultureInfo.InvariantCulture) +
                                                              "_" + job.Key.ToString(CultureInfo.InvariantCulture) + ".gfb");

                        try
                        {
                            // The downloader receives a function rather than a URL: the packed
                            // file URL is built from whatever `m` it passes in, using the entry's
                            // path.
                            var download = await _http.DownloadToFileAsync(
                                m => _channel.BuildPackedFileUrl(m, e.Path), dest,
                                null, null, ct).ConfigureAwait(false);
                            Interlocked.Add(ref networkBytes, download.Bytes);
                            // Only successful downloads are recorded. A position missing from
                            // `files` therefore always has its error already in the bag.
                            files[job.Key] = dest;
                        }
                        catch (DownloadException dex)
                        {
                            // Only `NotFound` counts toward refusal. Network failures are recorded
                            // as errors and make the batch fail later, but downloading goes on.
                            if (dex.Kind == DownloadErrorKind.NotFound)
                                Interlocked.Increment(ref notFound);
                            _log?.Error(e.Path + ".gfb: " + dex.Message);
                            errors.Add(new ApplyError(e, dex.Kind == DownloadErrorKind.NotFound
                                ? ApplyErrorKind.DownloadNotFound : ApplyErrorKind.DownloadNetwork, dex.Message));
                            // The partial file is deleted so that a failed block never stays in
                            // the folder.
                            TryDelete(dest);
                        }
                        catch (OperationCanceledException) when (ct.IsCancellationRequested)
                        { cancelled = true; break; }
                        catch (Exception ex)
                        {
                            _log?.Error("error inesperado bajando " + e.Path + ".gfb", ex);
                            errors.Add(new ApplyError(e, ApplyErrorKind.Io, Log.Describe(ex)));
                            TryDelete(dest);
                        }

                        // `done` counts every job that was processed, whether it failed or
                        // succeeded. `FilesDone` therefore reaches `FilesTotal` even when
                        // downloads fail, unless a worker broke out early.
                        int d = Interlocked.Increment(ref done);
                        progress?.Report(new UpdateProgress
                        {
                            Phase = UpdatePhase.Downloading,
                            FilesDone = d, FilesTotal = items.Count,
                            BytesDone = Interlocked.Read(ref networkBytes),
                            BytesTotal = bytesTotal,
                            CurrentFile = e.Path,
                            Errors = errors.Count
                        });
                    }
                }, CancellationToken.None));
            }
            await Task.WhenAll(tasks).ConfigureAwait(false);
            // Re-checked after all workers finish, because a worker that leaves through the check
            // at the top of its loop never sets `cancelled`.
            if (ct.IsCancellationRequested) cancelled = true;
            result.NetworkBytes = Interlocked.Read(ref networkBytes);

            // Refusal is tested before cancellation, so a batch that hit three 404s is reported as
            // refused even if the user also cancelled.
            if (Volatile.Read(ref notFound) >= MaxNotFoundBeforeRefuse)
            {
                CleanBlocksDir();
                result.Refused = true;
                result.RefusedReason = notFound + " bloques no existen en el canal: este paquete no es el que el canal parchea, reinstala el cliente desde el zip";
                result.RefusedText = Msg.PkgBlocks(result.RefusedReason, notFound);
                _log?.Error("pkg: " + result.RefusedReason);
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            if (cancelled)
            {
                CleanBlocksDir();
                result.Cancelled = true;
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            // --- validación y escritura de toda la tanda antes de tocar el .pkg --------------
            var list = new List<PackedWrite>(items.Count);
            // Positions without a downloaded file are skipped, because their download error is
            // already recorded. Any exception from inspecting or converting a block is recorded as
            // `CrcMismatch`, whatever its cause.
            for (int k = 0; k < items.Count; k++)
            {
                var e = items[k].Entry;
                if (!files.TryGetValue(k, out string block)) continue;
                try
                {
                    GfbFile gfb = GfbBlock.Inspect(block);
                    list.Add(gfb.ToPackedWrite(e.Path, e));
                }
                catch (Exception ex)
                {
                    _log?.Error(e.Path + ".gfb: " + ex.Message);
                    errors.Add(new ApplyError(e, ApplyErrorKind.CrcMismatch, ex.Message));
                }
            }
            foreach (var er in errors) { result.Errors.Add(er); }

            // Errors of any kind block the write. With 99 good blocks and 1 failed one, nothing is
            // written, all blocks are deleted and the log states that the package was not touched.
            if (result.Errors.Count > 0)
            {
                CleanBlocksDir();
                _log?.Error("pkg: " + result.Errors.Count + " de " + items.Count + " bloque(s) rechazado(s); el paquete NO se ha tocado");
                result.Elapsed = swatch.Elapsed;
                return result;
            }

            result.Downloaded = list.Count;
            // `Downloaded` is the number of blocks that passed the check. An empty list returns
            // without the finalizing progress report and without opening the package.
            if (list.Count == 0) { result.Elapsed = swatch.Elapsed; return result; }

            progress?.Report(new UpdateProgress
            {
                Phase = UpdatePhase.Finalizing, FilesDone = items.Count, FilesTotal = items.Count,
                BytesDone = bytesTotal, BytesTotal = bytesTotal
            });

            try
            {
                // `Recover` is run on the journal file before a new `PkgWriter` is created over
                // the same journal. When a journal was present, its `Detail` is logged as a
                // warning and the write still goes ahead.
                PkgRecovery rec = PkgWriter.Recover(_paths.PkgJournalFile);
                if (rec.HadJournal) _log?.Warn("pkg journal: " + rec.Detail);

                var writer = new PkgWriter(_paths.GameDir, _paths.PkgJournalFile);
                // The counters copied below come straight from the writer's result. The orphan
                // bytes also feed the persistent waste counter.
                PkgWriteResult pw = writer.Apply(list);
                result.Replaced = pw.Replaced; result.Added = pw.Added;
                result.ContainerNumber = pw.ContainerNumber; result.ContainerIsNew = pw.ContainerIsNew;
                result.BytesAppended = pw.BytesAppended; result.OrphanBytes = pw.OrphanBytes;

                // Basura mía, no la del canal: el contador persiste entre tandas y arranques.
                var waste = PkgWaste.Load(_paths.PkgWasteFile);
                waste.Add(pw.OrphanBytes);
                // A failure to save the waste counter only logs a warning; the batch is still
                // reported as written.
                try { waste.Save(_paths.PkgWasteFile); } catch (Exception ex) { _log?.Warn("pkg_waste.json: " + ex.Message); }
                long package = PkgWaste.PackageBytes(_paths.GameDir);
                // Passing the waste threshold only produces a warning. Nothing in this method
                // compacts or blocks the package.
                if (waste.IsOverThreshold(package))
                    _log?.Warn("pkg: la basura acumulada (" + UpdatePlan.FormatBytes(waste.OrphanBytes) + " de " +
                        UpdatePlan.FormatBytes(package) + ") pasa del " + (PkgWaste.Threshold * 100).ToString("0", CultureInfo.InvariantCulture) +
                        " %: la salida es reinstalar del zip (no hay compactación).");
            }
            catch (Exception ex)
            {
                // A write failure is recorded once, as an `Io` error against the first item.
                // Counters already copied from a write result stay in `result`.
                _log?.Error("pkg: no se pudo escribir la tanda", ex);
                result.Errors.Add(new ApplyError(items[0].Entry, ApplyErrorKind.Io, Log.Describe(ex)));
            }

            // Blocks are deleted after a successful write and after a failed one alike.
            CleanBlocksDir();
            result.Elapsed = swatch.Elapsed;
            _log?.Info(result.Summary());
            return result;
        }

        /// <summary>
        /// Only files directly inside the folder are removed. Any exception is swallowed so that
        /// cleanup cannot turn an otherwise finished download into a failure.
        /// </summary>
        private void CleanBlocksDir()
        {
            try
            {
                if (!Directory.Exists(BlocksDir)) return;
                foreach (string f in Directory.GetFiles(BlocksDir)) TryDelete(f);
            }
            catch { /* no debe tumbar una descarga */ }
        }

        /// <summary>
        /// A file that cannot be deleted is logged as a warning and left in place. The caller
        /// carries on.
        /// </summary>
        private void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { _log?.Warn("no se pudo borrar " + path + ": " + ex.Message); }
        }
    }

    /// <summary>Resultado de verificar un paquete ya instalado fila a fila.</summary>
    public sealed class PackedVerifyResult
    {
        /// <summary>
        /// `Checked` counts only rows that passed the unsafe-path and protected-path filter. Each
        /// checked row ends in exactly one of `Ok`, `MissingRecord`, `Unusable` or `Mismatch`,
        /// unless the run was cancelled.
        /// </summary>
        public int Checked { get; set; }

        /// <summary>Filas cuyo registro del pkg.idx coincide con size/crc del canal.</summary>
        public int Ok { get; set; }

        /// <summary>
        /// Keys the channel lists as packed but that have no record in `pkg.idx`.
        /// </summary>
        public List<string> MissingRecord { get; } = new List<string>();

        /// <summary>Registro presente pero con size/crc que no son los del canal (dato roto a arreglar).</summary>
        public List<string> Mismatch { get; } = new List<string>();

        /// <summary>Registro que el cliente tiraría a la basura o que apunta fuera del contenedor.</summary>
        public List<string> Unusable { get; } = new List<string>();

        /// <summary>Contenedores con registros pero sin el .pkg en disco (instalación incompleta).</summary>
        public List<int> MissingContainers { get; } = new List<int>();

        /// <summary>Claves que hay que reparar.</summary>
        public HashSet<string> RepairKeys
        {
            get
            {
                // The union of missing and mismatched keys, deduplicated with ordinal comparison.
                // Unusable keys are left out; `HasUnrepairable` reports them instead.
                var set = new HashSet<string>(StringComparer.Ordinal);
                foreach (string k in MissingRecord) set.Add(k);
                foreach (string k in Mismatch) set.Add(k);
                return set;
            }
        }

        public bool HasUnrepairable => Unusable.Count > 0 || MissingContainers.Count > 0;
        /// <summary>
        /// `AllOk` is true when no problem was found. It does not compare `Ok` with `Checked`, so a
        /// run with zero checked rows, or one cancelled before reaching any bad row, is also
        /// reported as all ok.
        /// </summary>
        public bool AllOk => MissingRecord.Count + Mismatch.Count + Unusable.Count + MissingContainers.Count == 0;

        public List<string> Lines { get; } = new List<string>();
        public bool Cancelled { get; set; }
        public TimeSpan Elapsed { get; set; }

        public string Summary()
        {
            return "pkg: verificados=" + Checked + " ok=" + Ok +
                " sin registro=" + MissingRecord.Count + " distintos=" + Mismatch.Count +
                (Unusable.Count > 0 ? " INSERVIBLES=" + Unusable.Count : string.Empty) +
                (MissingContainers.Count > 0 ? " contenedores ausentes=" + MissingContainers.Count : string.Empty) +
                " (" + Elapsed.TotalSeconds.ToString("0.#", CultureInfo.InvariantCulture) + " s)" +
                (Cancelled ? " CANCELADO" : string.Empty);
        }
    }

    /// <summary>
    /// Lee de disco los registros y los compara con la lista del canal: no baja ni escribe nada.
    /// </summary>
    public static class PackedVerifier
    {
        /// <summary>Líneas de detalle por categoría (un empaquetado sano no dispara ninguna y no las necesita).</summary>
        public const int MaxLines = 200;

        /// <param name="index">Índice ya cargado del <c>pkg.idx</c> del cliente.</param>
        /// <param name="rows">Filas empaquetadas del canal.</param>
        public static PackedVerifyResult Run(string gameDir, PkgIndex index,
            IEnumerable<ManifestEntry> rows, IProgress<PlanProgress>? progress, CancellationToken ct)
        {
            // Each row is tested in a fixed order: index record, `pkg.sp` limit, container
            // existence, offset and size bounds, then size/CRC against the channel. The first
            // failing test decides the row's category.
            var result = new PackedVerifyResult();
            var swatch = Stopwatch.StartNew();
            var all = new List<ManifestEntry>(rows);

            // Un registro cuyo contenedor pasa del número de filas de pkg.sp lo descarta el cliente.
            int permRows = 0;
            // If pkg.sp cannot be read, permRows stays at 0. The container-limit check below is
            // then skipped, not applied to every row.
            try { permRows = PkgSp.Load(Path.Combine(gameDir, "pkg.sp")).Count; }
            catch (Exception ex) { Add(result, "pkg.sp ilegible: " + ex.Message + " (no se puede saber qué entradas serviría el cliente)"); }

            var sizes = new Dictionary<int, long>();
            var missing = new HashSet<int>();

            int i = 0;
            int total = all.Count;
            foreach (ManifestEntry entry in all)
            {
                if (ct.IsCancellationRequested) { result.Cancelled = true; break; }
                i++;
                // Progress is reported every 500 rows and on the last one. For example, with 1200
                // rows it is reported at 500, 1000 and 1200.
                if (progress != null && (i % 500 == 0 || i == total))
                    progress.Report(new PlanProgress { Checked = i, Total = total, Current = entry.Path });

                string key = entry.Key;
                if (UpdatePlanner.IsUnsafePath(entry.Path) || UpdatePlanner.IsProtectedPath(key)) continue;
                result.Checked++;

                if (!index.TryGet(key, out PkgEntry got))
                {
                    result.MissingRecord.Add(key);
                    Add(result, "SIN REGISTRO " + entry.Path + " (la lista dice que va dentro del paquete y el pkg.idx no lo tiene)");
                    continue;
                }

                // With `pkg.sp` holding 3 rows, a record pointing to container 4 is unusable,
                // while container 3 passes.
                if (permRows > 0 && got.PkgNumber > permRows)
                {
                    result.Unusable.Add(key);
                    Add(result, "INSERVIBLE " + entry.Path + " apunta a pkg" + got.PkgNumber.ToString("D3", CultureInfo.InvariantCulture) +
                        " y pkg.sp sólo tiene " + permRows + " filas: el cliente lo descarta en silencio");
                    continue;
                }

                // Container lengths are looked up once per container number and cached. A missing
                // file is cached as -1, so it is only checked for on disk once.
                if (!sizes.TryGetValue(got.PkgNumber, out long len))
                {
                    string container = Path.Combine(gameDir, "pkg" + got.PkgNumber.ToString("D3", CultureInfo.InvariantCulture) + ".pkg");
                    len = File.Exists(container) ? new FileInfo(container).Length : -1;
                    sizes[got.PkgNumber] = len;
                }

                if (len < 0)
                {
                    // The `missing` set makes each absent container appear once in
                    // `MissingContainers`, while every row that points to it is still added to
                    // `Unusable`.
                    if (missing.Add(got.PkgNumber)) result.MissingContainers.Add(got.PkgNumber);
                    result.Unusable.Add(key);
                    Add(result, "CONTENEDOR AUSENTE " + entry.Path + " -> pkg" + got.PkgNumber.ToString("D3", CultureInfo.InvariantCulture) + ".pkg");
                    continue;
                }

                // The bound is computed in `long`. With offset 100, size 50 and a container of 120
                // bytes, 150 > 120, so the row is out of bounds. A record ending exactly at 120
                // passes.
                if (got.Offset < 0 || got.CompSize <= 0 || (long)got.Offset + got.CompSize > len)
                {
                    result.Unusable.Add(key);
                    Add(result, "FUERA DEL CONTENEDOR " + entry.Path + " offset=" + got.Offset +
                        " tam=" + got.CompSize + " y pkg" + got.PkgNumber.ToString("D3", CultureInfo.InvariantCulture) + ".pkg mide " + len);
                    continue;
                }

                if (!PkgVerifier.MatchesManifest(got, entry.Size, entry.Crc32))
                {
                    result.Mismatch.Add(key);
                    Add(result, "PKG≠CANAL " + entry.Path + " pkg=" + got.UncompSize + "/" + got.Crc32 +
                        " canal=" + entry.Size + "/" + entry.Crc32);
                    continue;
                }

                result.Ok++;
            }

            // Sorted so that callers receive container numbers in ascending order regardless of
            // the order of the rows.
            result.MissingContainers.Sort();
            result.Elapsed = swatch.Elapsed;
            return result;
        }

        private static void Add(PackedVerifyResult r, string line)
        {
            // The cap applies to `Lines` as a whole, across all categories including the `pkg.sp`
            // message. Past 200 lines, details are dropped, but the lists and counters keep
            // growing.
            if (r.Lines.Count < MaxLines) r.Lines.Add("  " + line);
        }
    }

    /// <summary>Veredicto de comparar el pkg.idx del cliente con el esperado (zip de referencia).</summary>
    public sealed class PkgSignatureResult
    {
        /// <summary>
        /// Only the `Mismatch` state makes `BlocksRefused` true. Every other state lets
        /// `ApplyAsync` proceed to its other gates.
        /// </summary>
        public PkgSignatureState State { get; internal set; }
        public string RemoteSha256 { get; internal set; }
        public int RemoteRecords { get; internal set; }
        public string RemoteSha256After { get; internal set; }
        public int RemoteRecordsAfter { get; internal set; }
        public string LocalSha256 { get; internal set; }
        public int LocalRecords { get; internal set; }
        public string Detail { get; internal set; } = String.Empty;
        public string Matched { get; internal set; }

        public bool BlocksRefused => State == PkgSignatureState.Mismatch;

        public override string ToString()
        {
            // Yields the state name alone when `Detail` is empty, otherwise the state followed by
            // ": " and the detail.
            return State + (Detail.Length > 0 ? ": " + Detail : String.Empty);
        }
    }
}
