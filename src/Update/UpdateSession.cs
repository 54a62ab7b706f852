/*
 * Runs one complete launcher update pass and reports it as an UpdateSessionResult; RunAsync turns
 * any exception from the stages into a cancelled or error result instead of rethrowing.
 * RunCoreAsync walks the stages in a fixed order: it loads the config and decides whether a
 * launcher update is required, checks maintenance, and resolves the channel and mirrors. It then
 * fetches the version, the manifest, the translate list and the packed list, recovers interrupted
 * work, plans, self-updates, applies loose files and packed containers, persists bookkeeping, and
 * ends with an integrity check. Each stage that ends the run writes State, ErrorCode, error text
 * and CanRetry into the shared result and raises StateChanged through SetState. Blocked and
 * FinishWithIntegrity are the common endings. Diagnostic lines go to the Info event through Say.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Config;
using Launcher.Core.Diag;
using Launcher.Core.Game;
using Launcher.Core.Lang;
using Launcher.Core.Net;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    /// <summary>
    /// El pipeline del lanzador en una única clase reusable: config (con timeout
    /// global y mirrors) → maintenance → channel/version → manifest → plan →
    /// self-update/apply → recuperación de interrupción → estado
    /// aplicado → integridad.
    /// </summary>
    public sealed class UpdateSession
    {
        /// <summary>
        /// Directory layout of the client; every file the session reads or writes (state, journal,
        /// packed index and waste files, tmp, PatchServer.ini) comes from it.
        /// </summary>
        private readonly ClientPaths _paths;
        /// <summary>
        /// Optional; every use is null-conditional, so a session without a log runs the same
        /// pipeline.
        /// </summary>
        private readonly Log? _log;
        /// <summary>
        /// Run flag: 1 while RunAsync is in progress, 0 otherwise. It is set with
        /// Interlocked.Exchange and cleared in RunAsync's finally block, which is what keeps runs
        /// from overlapping.
        /// </summary>
        private int _running;

        /// <summary>
        /// Only stores references; no validation or I/O happens until RunAsync reads the options.
        /// </summary>
        public UpdateSession(ClientPaths paths, UpdateSessionOptions options, Log? log = null)
        {
            _paths = paths;
            Options = options;
            _log = log;
        }

        /// <summary>
        /// Read by nearly every stage; flags such as Config, SkipUpdate, DryRun, SelfUpdate and
        /// SelfUpdateOnly choose which stages run and where the run stops.
        /// </summary>
        public UpdateSessionOptions Options { get; }

        /// <summary>
        /// Holds the last value passed to SetState. It starts as Idle, is not reset when a run
        /// begins, and after a run keeps the final state reached.
        /// </summary>
        public SessionState State { get; private set; } = SessionState.Idle;
        /// <summary>
        /// Plain text of the last detail passed to SetState, or null when that call had no detail.
        /// </summary>
        public string? StateDetail { get; private set; }
        /// <summary>El detalle como texto traducible (null si no hay).</summary>
        public UiText? StateDetailText { get; private set; }

        /// <summary>
        /// Volatile read, so a caller on another thread sees the flag that RunAsync sets with
        /// Interlocked.
        /// </summary>
        public bool IsRunning => Volatile.Read(ref _running) == 1;

        /// <summary>
        /// Transición de estado; se lanza en el hilo de la sesión.
        /// </summary>
        public event Action<SessionState, UiText?>? StateChanged;

        /// <summary>Línea de diagnóstico legible. Mismo hilo que StateChanged.</summary>
        public event Action<string>? Info;

        /// <summary>
        /// Raised once per run as soon as a config is available, whether loaded or supplied through
        /// Options.Config, and before the required-update or maintenance checks can stop the run.
        /// Handler exceptions are swallowed.
        /// </summary>
        public event Action<ConfigLoadResult>? ConfigLoaded;

        /// <summary>
        /// Updates the three state properties before logging and raising StateChanged, so a handler
        /// reading State or StateDetail sees the new values. A throwing subscriber is ignored and
        /// cannot abort the pipeline.
        /// </summary>
        private void SetState(SessionState s, UiText? detail = null)
        {
            State = s;
            StateDetail = detail?.Text;
            StateDetailText = detail;
            _log?.Info("estado " + s + (detail != null ? ": " + detail.Text : string.Empty));
            try { StateChanged?.Invoke(s, detail); } catch { }
        }

        /// <summary>
        /// Sends a diagnostic line only to the Info event, not to the log; subscriber exceptions
        /// are swallowed like those of StateChanged.
        /// </summary>
        private void Say(string line)
        {
            try { Info?.Invoke(line); } catch { }
        }

        /// <summary>
        /// Ejecuta la sesión completa. Toda excepción inesperada acaba en el
        /// resultado (nunca relanza hacia el llamador). Re-entrada: una sola
        /// sesión a la vez (devuelve un error si ya hay una en curso).
        /// </summary>
        public async Task<UpdateSessionResult> RunAsync(IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // Exchange returns the previous value: 1 means another run holds the flag. This call
            // then returns a busy error without entering the try block, so it neither clears the
            // flag nor touches State.
            if (Interlocked.Exchange(ref _running, 1) == 1)
            {
                var busy = new UpdateSessionResult { State = SessionState.Error, ErrorCode = SessionErrorCode.Unexpected };
                busy.SetError(Msg.SessionBusy());
                return busy;
            }
            // One result object is shared by all stages; each stage fills its own fields, so the
            // caller still gets the config, plan or apply data that was gathered before a failure.
            var result = new UpdateSessionResult();
            try
            {
                // With ConfigureAwait(false), code after the first await may run on a thread-pool
                // thread, so StateChanged, Info and progress callbacks can fire off the caller's
                // synchronization context.
                await RunCoreAsync(result, progress, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException escaping the stages ends here and is reported as
                // Cancelled and retryable. A config timeout that LoadConfigAsync absorbs never
                // reaches this handler.
                result.State = SessionState.Cancelled;
                result.ErrorCode = SessionErrorCode.Cancelled;
                result.Error = "cancelado";
                result.CanRetry = true;
                SetState(SessionState.Cancelled);
            }
            catch (Exception ex)
            {
                // Every other exception is logged with its stack, turned into a generic message
                // through Log.Describe and marked retryable.
                _log?.Error("sesión: excepción inesperada", ex);
                result.State = SessionState.Error;
                result.ErrorCode = SessionErrorCode.Unexpected;
                result.SetError(Msg.Generic(Log.Describe(ex)));
                result.CanRetry = true;
                SetState(SessionState.Error, result.ErrorText);
            }
            finally
            {
                // Runs on every exit path, including both handlers above, so a later RunAsync can
                // start; the volatile write pairs with the read in IsRunning.
                Volatile.Write(ref _running, 0);
            }
            return result;
        }

        private async Task RunCoreAsync(UpdateSessionResult result, IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // ---------------- 1. config ----------------
            SetState(SessionState.CheckingConfig);
            // A config supplied in Options.Config skips the remote load and its timeout entirely.
            ConfigLoadResult configLoad = Options.Config ?? await LoadConfigAsync(ct).ConfigureAwait(false);
            result.Config = configLoad;
            // Raised before any stop condition, so a subscriber receives the config even when the
            // run is then blocked or under maintenance.
            try { ConfigLoaded?.Invoke(configLoad); } catch { }
            Say($"config: fuente={configLoad.Source} firma={configLoad.Signature}" +
                $" mirror={configLoad.MirrorUsed ?? "-"}" +
                (configLoad.Error != null ? " nota=" + configLoad.Error : string.Empty));

            // UpdateRequired si la versión mínima supera la de este launcher, o
            // si la última publicada es obligatoria y hay update disponible.
            // Sin poder auto-actualizarse, la sesión se bloquea aquí.
            bool required = configLoad.UpdateRequired ||
                            (configLoad.Config.Launcher.Mandatory && configLoad.UpdateAvailable);
            // requiredWhy names the minimum only when it is not met and adds the "latest ...
            // obligatoria" part when the latest version is mandatory and available, so it covers
            // both reasons that set required.
            string requiredWhy = "versión " + ConfigLoadResult.LauncherVersion + (configLoad.UpdateRequired ? " < mínima " + configLoad.Config.Launcher.MinVersion : string.Empty) +
                                 (configLoad.Config.Launcher.Mandatory && configLoad.UpdateAvailable
                                     ? " (latest " + configLoad.Config.Launcher.LatestVersion + " obligatoria)"
                                     : string.Empty);
            // The version the user has to reach: the latest one when the mandatory-latest rule
            // fired, otherwise the minimum, or empty when that value is null. Example: Mandatory
            // set, an update available and the minimum also unmet still yields LatestVersion.
            string requiredVersion = (configLoad.Config.Launcher.Mandatory && configLoad.UpdateAvailable
                ? configLoad.Config.Launcher.LatestVersion
                : configLoad.Config.Launcher.MinVersion) ?? string.Empty;
            // Blocks before any channel traffic when a required update cannot be applied in this
            // run: SkipUpdate never reaches the self-update phase, and without SelfUpdate options
            // that phase cannot apply anything. DryRun is exempt so a plan can still be computed.
            // Because this check comes first, a required update takes precedence over the
            // maintenance notice.
            if (required && (Options.SkipUpdate || (Options.SelfUpdate == null && !Options.DryRun)))
            {
                Blocked(result, Msg.UpdateRequiredNoSelfUpdate(
                    "hay que actualizar el launcher: " + requiredWhy +
                    (Options.SkipUpdate ? " (sin update no se puede auto-actualizar)" : " (esta sesión no puede auto-actualizarse: abre el launcher normal o descárgalo de la web)"),
                    ConfigLoadResult.LauncherVersion, requiredVersion));
                return;
            }

            if (configLoad.Config.Maintenance.Active && !Options.BypassMaintenance)
            {
                result.State = SessionState.Maintenance;
                result.ErrorCode = SessionErrorCode.Maintenance;
                // The UI language is tried before the game language; MaintenanceText then falls
                // back to English, then to any line, then to the default text.
                result.SetError(MaintenanceText(configLoad.Config, Options.UiLang, Options.Lang));
                SetState(SessionState.Maintenance, result.ErrorText);
                return;
            }

            // ---------------- 2. canal ----------------
            string? rootPath = Options.ChannelRootPath ?? configLoad.Config.ChannelFor(Options.Lang, Options.PinnedChannel);
            // A null or empty root is a usage error and is not retryable; the message lists the
            // channel keys from the config, joined with commas, as the valid choices.
            if (string.IsNullOrEmpty(rootPath))
            {
                result.State = SessionState.Error;
                result.ErrorCode = SessionErrorCode.Usage;
                result.SetError(Msg.NeedLang("falta el idioma (" + string.Join(", ", configLoad.Config.Patch.Channels.Keys) + ") o el canal"));
                result.CanRetry = false;
                SetState(SessionState.Error, result.ErrorText);
                return;
            }
            // Mirrors from the options are used only when the list is non-empty; a null or empty
            // list falls back to the mirrors from the config.
            IReadOnlyList<string> mirrors = Options.Mirrors != null && Options.Mirrors.Count > 0
                ? Options.Mirrors : (IReadOnlyList<string>)configLoad.Config.Patch.Mirrors;
            var channel = new PatchChannel(rootPath);

            // PatchServer.ini local anula la raíz del canal y el host de los mirrors.
            if (ChannelClient.TryReadPatchServerIni(_paths.PatchServerIniFile, out string? iniHost, out string? iniRoot))
            {
                _log?.Info($"PatchServer.ini local: host={iniHost ?? "-"} rootPath={iniRoot ?? "-"}");
                // The two ini values override independently: a root alone replaces the channel and
                // keeps the mirrors, and a host alone replaces the whole mirror list with that
                // single host.
                if (iniRoot != null)
                {
                    channel = new PatchChannel(iniRoot);
                }
                if (iniHost != null)
                {
                    mirrors = new List<string> { iniHost };
                }
            }

            // Recorded after the ini overrides, so the result shows the channel actually used.
            result.Channel = channel;
            // The mode label is chosen in the order DryRun, SkipUpdate, SelfUpdateOnly, then
            // UPDATE; the first flag set decides it.
            Say($"{(Options.DryRun ? "PLAN" : Options.SkipUpdate ? "SIN UPDATE" : Options.SelfUpdateOnly ? "SELFUPDATE" : "UPDATE")} dir={_paths.GameDir} canal={channel.RootPath} mirrors={string.Join(",", mirrors)} config={configLoad.Source}/{configLoad.Signature}");

            // ---------------- 3. modo sin update ----------------
            if (Options.SkipUpdate)
            {
                // SkipUpdate performs no version, manifest or planning work: the applied state is
                // loaded from disk and goes straight to the integrity check.
                var appliedOnly = AppliedManifest.Load(_paths, _log);
                result.AppliedCount = appliedOnly.Count;
                FinishWithIntegrity(result, appliedOnly, configLoad.Config.Game.Exe, Options.Lang, configLoad.Config.Game.TranslateEnabled);
                return;
            }

            SetState(SessionState.CheckingVersion);
            // A null, zero or negative concurrency falls back to the default. The same value later
            // feeds the downloader, both appliers and the disk-space check.
            int concurrency = Options.Concurrency is > 0 ? Options.Concurrency.Value : LauncherPrefs.DefaultConcurrency;
            var http = new HttpDownloader(mirrors, _log, concurrency);
            if (Options.LimitKbps is > 0)
            {
                // Multiplies the kilobyte figure by 1024, for example 512 becomes 524288; the
                // 1024L literal makes the product long, so large limits do not overflow int.
                http.Limiter = new RateLimiter(Options.LimitKbps.Value * 1024L);
            }
            var client = new ChannelClient(http, channel, _log);

            // A failed version.txt still yields a resolution: Version is null, the line below
            // prints the SubPath used instead, and FALLBACK is shown when UsedFallbackSubPath is
            // set.
            ChannelResolution resolution = await client.GetVersionAsync(_paths.StateDir, ct).ConfigureAwait(false);
            result.Resolution = resolution;
            result.MirrorUsed = resolution.MirrorUsed;
            Say($"version.txt={resolution.Version ?? "(fallo → " + resolution.SubPath + ")"} mirror={resolution.MirrorUsed ?? "-"}" +
                (resolution.UsedFallbackSubPath ? " FALLBACK" : string.Empty));

            IReadOnlyList<ManifestEntry> remote;
            try
            {
                // Only DownloadException is handled here; any other exception from the manifest
                // fetch ends up in RunAsync's generic handler.
                remote = await client.GetManifestAsync(ct).ConfigureAwait(false);
            }
            catch (DownloadException ex)
            {
                // When a launcher update is required, an unreachable manifest becomes a block,
                // because the self-update cannot be planned without the manifest.
                if (required)
                {
                    Blocked(result, Msg.UpdateRequiredNoManifest(
                        "hay que actualizar el launcher (" + requiredWhy + ") y el manifest del canal no está disponible: " + ex.Message,
                        ConfigLoadResult.LauncherVersion, requiredVersion, ex.Message));
                    // Overrides the CanRetry false that Blocked sets, since a later run may reach
                    // the manifest.
                    result.CanRetry = true;
                    return;
                }
                result.State = SessionState.Error;
                result.ErrorCode = SessionErrorCode.Network;
                result.SetError(Msg.Network(ex.Message));
                result.CanRetry = true;
                Say("ERROR manifest: " + ex.Message);
                SetState(SessionState.Error, result.ErrorText);
                return;
            }
            // Prefers the mirror that served the manifest and keeps the version mirror when none
            // was recorded.
            result.MirrorUsed = client.LastManifestMirror ?? result.MirrorUsed;

            // Las entradas de la lista de traducciones que no estén ya en el
            // manifest se añaden al plan como entradas normales.
            IReadOnlyList<ManifestEntry> translate = await client.GetTranslateListAsync(ct).ConfigureAwait(false);
            result.TranslateCount = translate.Count;
            if (translate.Count > 0)
            {
                // Manifest entries win on a key clash. Example: the manifest has "a" and the
                // translate list has "a" and "b"; only "b" is appended and added ends at 1.
                var merged = new List<ManifestEntry>(remote);
                // Ordinal comparison, so keys that differ only in case are treated as distinct.
                // Because HashSet.Add returns false on a repeat, duplicates inside the translate
                // list itself are dropped too.
                var keys = new HashSet<string>(StringComparer.Ordinal);
                foreach (ManifestEntry entry in remote) keys.Add(entry.Key);
                int added = 0;
                foreach (ManifestEntry entry in translate)
                {
                    if (keys.Add(entry.Key))
                    {
                        merged.Add(entry);
                        added++;
                    }
                }
                // Logged as a warning whenever the list is non-empty, even when every entry was
                // already in the manifest and added is 0.
                _log?.Warn("translate list: " + translate.Count + " entradas, " + added + " añadidas al plan como entradas normales");
                remote = merged;
            }
            result.Remote = remote;
            Say($"manifest: {remote.Count} entradas (translate {translate.Count}) subPath={channel.SubPath}");

            // Lista empaquetada: si no se puede leer, esta pasada no toca el paquete.
            IReadOnlyList<ManifestEntry> packedRemote;
            // Separates "not published" from "unreadable". At the end of the run only the
            // not-published case deletes the saved packed manifest; an unreadable list keeps it.
            bool packedUnpublished = false;
            try
            {
                packedRemote = await client.GetPackedListAsync(ct).ConfigureAwait(false);
                packedUnpublished = !client.PackedListPresent;
            }
            catch (DownloadException ex)
            {
                // An unreadable list counts as empty, so the planner gets no packed entries and no
                // packed downloads are planned in this pass.
                packedRemote = Array.Empty<ManifestEntry>();
                Say("AVISO lista empaquetada ilegible: " + ex.Message + " (esta pasada no toca el paquete)");
                _log?.Warn("lista empaquetada ilegible: " + ex.Message);
            }
            result.PackedCount = packedRemote.Count;
            if (packedRemote.Count > 0)
            {
                Say($"lista empaquetada: {packedRemote.Count} entradas");
            }

            // ---------------- 4. plan ----------------
            SetState(SessionState.Planning);
            // The applied state shared by the planner, both appliers and the integrity check of
            // this pass.
            AppliedManifest applied = AppliedManifest.Load(_paths, _log);
            // The journal is disposed when this block ends, after the integrity check, on every
            // return path inside it.
            using (var journal = new Journal(_paths.JournalFile, _log))
            {
                // 4.a — recuperación de interrupción previa (journal + tmp).
                JournalRecovery recovery = journal.Recover(_paths.TmpDir);
                result.Recovery = recovery;
                if (recovery.Incomplete.Count > 0)
                {
                    Say($"journal: {recovery.Incomplete.Count} entradas sin COMMIT de una sesión anterior (tmp limpiado: " +
                        $"{recovery.TmpFilesRemoved})");
                }

                // 4.b — recuperación de paquetes abortados y carga del índice,
                // solo sin baseline o con lista empaquetada.
                try
                {
                    // Packed-writer recovery runs on every pass whatever the packed list holds.
                    // Any failure only produces a warning and the run continues.
                    PkgRecovery pkgRec = PkgWriter.Recover(_paths.PkgJournalFile);
                    if (pkgRec.HadJournal)
                    {
                        Say("pkg: " + pkgRec.Detail);
                        _log?.Warn("pkg journal: " + pkgRec.Detail);
                    }
                }
                catch (Exception ex)
                {
                    Say("pkg: no se pudo recuperar " + _paths.PkgJournalFile + ": " + ex.Message);
                    _log?.Warn("pkg journal: " + ex.Message);
                }
                PkgIndex? pkgIndex = null;
                // The packed index is loaded only when there is no baseline or the packed list has
                // entries; otherwise, or when the file is missing or unreadable, the planner
                // receives null.
                if (!applied.HasBaseline || packedRemote.Count > 0)
                {
                    if (File.Exists(_paths.PkgIndexFile))
                    {
                        try
                        {
                            pkgIndex = PkgIndex.Load(_paths.PkgIndexFile);
                            result.PkgNote = "pkg.idx: " + pkgIndex.Count + " entradas";
                        }
                        catch (Exception ex)
                        {
                            result.PkgNote = "pkg.idx ilegible: " + ex.Message;
                            _log?.Warn("pkg.idx: " + ex.Message);
                        }
                        // PkgNote is set only inside this block, so the note is printed only when
                        // the index file exists.
                        if (result.PkgNote != null) Say(result.PkgNote);
                    }
                }

                // 4.c — revalidación one-shot de los sueltos obligatorios
                // (data\Translate*\) contra el disco.
                bool revalidateLoose = Options.RevalidateLooseTranslate
                    || StateMigrations.NeedsLooseTranslateRevalidation(_paths, applied.HasBaseline);
                if (revalidateLoose)
                {
                    Say("revalidando los sueltos obligatorios (data\\Translate*) contra el disco");
                }

                // 4.d — comparación del manifest remoto con el estado aplicado.
                var planner = new UpdatePlanner(_paths, applied, pkgIndex, _log)
                {
                    ForceKeys = Options.ForceKeys,
                    RevalidateLooseTranslate = revalidateLoose,
                    LangIniName = configLoad.Config.Game.LangIni,
                    PackedRemote = packedRemote
                };
                // Adapts planner progress to the consumer's UpdateProgress: Checked and Total
                // become FilesDone and FilesTotal, under the Index phase.
                IProgress<PlanProgress>? checkProgress = null;
                if (progress != null)
                {
                    checkProgress = new SyncProgress<PlanProgress>(p => progress.Report(new UpdateProgress
                    {
                        Phase = UpdatePhase.Index,
                        FilesDone = p.Checked,
                        FilesTotal = p.Total,
                        CurrentFile = p.Current
                    }));
                }
                // Sin baseline: el planner informa del progreso del recorrido del disco.
                UpdatePlan plan = await planner.PlanAsync(remote, !applied.HasBaseline ? checkProgress : null, ct).ConfigureAwait(false);
                // Stored before any branch, so dry runs, blocks and failures all expose the plan.
                result.Plan = plan;
                Say("plan: " + plan.Summary());

                // El canal trae el mismo \Launcher.exe que ya corre: se limpia el
                // estado del self-update y se anula el aviso de update en esta sesión.
                if (plan.LauncherExeInSync)
                {
                    // The self-update state file is cleared whenever the channel's exe matches the
                    // running one, whether or not an update was required.
                    SelfUpdateState.Clear(_paths.SelfUpdateStateFile);
                    // Clearing required here means that neither the not-published block below nor
                    // the required checks inside SelfUpdatePhaseAsync fire in this run.
                    if (required)
                    {
                        _log?.Warn($"launcher.json exige {requiredWhy} pero \\Launcher.exe del canal es idéntico al actual: se ignora (revisar minVersion/latestVersion publicados)");
                        Say($"AVISO: launcher.json pide {requiredWhy} pero el canal no trae un launcher más nuevo (mismo CRC): se sigue");
                        required = false;
                    }
                }

                // ---------------- 5. dry-run ----------------
                if (Options.DryRun)
                {
                    // A dry run stops after planning, with nothing downloaded and no integrity
                    // check; AppliedCount reflects the state loaded from disk.
                    result.State = SessionState.Planned;
                    result.AppliedCount = applied.Count;
                    if (plan.SelfUpdatePending)
                    {
                        Say($"self-update PENDIENTE: {plan.SelfUpdates.Count} archivo(s) de raíz ({string.Join(", ", DescribeSelfUpdates(plan))})");
                    }
                    SetState(SessionState.Planned, UiText.Raw(plan.Summary()));
                    return;
                }

                // ---------------- 6. self-update del launcher ----------------
                if (plan.SelfUpdatePending)
                {
                    // True means the phase has already fixed the result (restart or block) and the
                    // run ends; false means the run continues, possibly carrying a self-update
                    // notice.
                    if (await SelfUpdatePhaseAsync(result, plan, http, channel, applied, required, requiredWhy, requiredVersion, progress, ct).ConfigureAwait(false))
                    {
                        return;
                    }
                }
                else if (required)
                {
                    // Required, but the plan has no self-update pending, so this run cannot reach
                    // the required version and stops with a non-retryable block.
                    Blocked(result, Msg.UpdateRequiredNotPublished(
                        "hay que actualizar el launcher (" + requiredWhy + ") pero el canal " + channel.RootPath +
                        " no publica \\Launcher.exe: descárgalo de la web",
                        ConfigLoadResult.LauncherVersion, requiredVersion));
                    return;
                }

                // SelfUpdateOnly ends in Ready without applying game files or checking integrity;
                // the detail shows the self-update outcome, or "nada que hacer" when no
                // self-update ran.
                if (Options.SelfUpdateOnly)
                {
                    result.State = SessionState.Ready;
                    result.AppliedCount = applied.Count;
                    SetState(SessionState.Ready, UiText.Raw("solo self-update: " + (result.SelfUpdate?.ToString() ?? "nada que hacer")));
                    return;
                }

                // ---------------- 7. al día o apply ----------------
                if (plan.IsUpToDate)
                {
                    // UpToDate is raised before any bookkeeping write, so the UI shows it while
                    // adoptions and forgets are saved.
                    SetState(SessionState.UpToDate, Msg.UpToDate(plan.Summary()));
                    // plan caliente: emparejamientos y olvidos se guardan igual
                    if (HasAdoptions(plan))
                    {
                        // Runs the applier only to record adoptions and forgets. Its errors and
                        // cancellation are not checked on this path; the run continues to the
                        // packed stage and the integrity check.
                        var applier = new UpdateApplier(http, channel, _paths, applied, journal, _log)
                        {
                            Concurrency = concurrency
                        };
                        result.Apply = await applier.ApplyAsync(plan, progress, ct).ConfigureAwait(false);
                        Say("update: " + result.Apply.Summary());
                    }
                }
                else
                {
                    // espacio en disco antes de empezar
                    if (!DiskSpace.TryCheck(_paths.GameDir, plan.DownloadBytes, plan.ReplacedBytes,
                        plan.MaxDownloadSize, concurrency, out long need, out long freeBytes, out string? diskErr))
                    {
                        // TryCheck receives the download, replaced and largest-item sizes plus the
                        // concurrency and reports the space needed and free. On failure the run
                        // ends with a retryable DiskSpace error before any download starts.
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.DiskSpace;
                        result.SetError(Msg.NoDiskSpace(diskErr ?? string.Empty, _paths.GameDir, need, freeBytes));
                        result.CanRetry = true;
                        _log?.Error("disco: " + diskErr);
                        Say("ERROR " + diskErr);
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                    // The free-space line is printed only for a non-negative free figure.
                    if (freeBytes >= 0)
                    {
                        Say($"disco: {UpdatePlan.FormatBytes(freeBytes)} libres (hacen falta ~{UpdatePlan.FormatBytes(need)})");
                    }

                    // Entering Downloading; the applier's own progress moves the state to Applying
                    // later.
                    SetState(SessionState.Downloading, Msg.DownloadingFiles(plan.Downloads.Count, plan.DownloadBytes));
                    var applier = new UpdateApplier(http, channel, _paths, applied, journal, _log) { Concurrency = concurrency };
                    // La primera fase de reintento, borrado o cierre pasa la sesión
                    // a Applying; todo el progreso sigue llegando al consumidor.
                    int applyingSignalled = 0;
                    // CompareExchange is evaluated only for the Retrying, Deleting and Finalizing
                    // phases and flips 0 to 1 once, so Applying is raised at most once even when
                    // reports come from several download workers. Every report, matching or not,
                    // is forwarded to the consumer.
                    var applyProgress = new SyncProgress<UpdateProgress>(p =>
                    {
                        if (p.Phase is UpdatePhase.Retrying or UpdatePhase.Deleting or UpdatePhase.Finalizing &&
                            Interlocked.CompareExchange(ref applyingSignalled, 1, 0) == 0)
                        {
                            SetState(SessionState.Applying, p.Phase == UpdatePhase.Retrying ? Msg.PhaseRetrying()
                                : p.Phase == UpdatePhase.Deleting ? Msg.PhaseDeleting()
                                : Msg.PhaseFinalizing());
                        }
                        progress?.Report(p);
                    });
                    result.Apply = await applier.ApplyAsync(plan, applyProgress, ct).ConfigureAwait(false);
                    Say("update: " + result.Apply.Summary());
                    foreach (ApplyError e in result.Apply.Errors) Say("  ERROR " + e);
                    foreach (string removed in result.Apply.DeletesIniRemoved) Say("  deletes.ini borró " + removed);
                    // The applier left root files pending and this run did not run a self-update
                    // (for example when there were no SelfUpdate options), so they are only
                    // mentioned.
                    if (result.Apply.SelfUpdatePending && result.SelfUpdate == null)
                    {
                        Say($"  self-update pendiente: {plan.SelfUpdates.Count} archivo(s) de raíz no aplicados en esta sesión");
                    }

                    // The checks run in a fixed order: cancellation, then files in use, then other
                    // errors, and the first match decides. A run with both a locked file and other
                    // errors reports FileInUse.
                    if (result.Apply.Cancelled)
                    {
                        result.State = SessionState.Cancelled;
                        result.ErrorCode = SessionErrorCode.Cancelled;
                        result.Error = "cancelado";
                        result.CanRetry = true;
                        SetState(SessionState.Cancelled);
                        return;
                    }
                    if (result.Apply.HasFileInUse)
                    {
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.FileInUse;
                        result.SetError(FileInUseText(configLoad.Config.Game.Exe));
                        result.CanRetry = true;
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                    if (result.Apply.Errors.Count > 0)
                    {
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.Update;
                        // The message carries the error count and only the first error; the full
                        // list was already sent through Say above.
                        result.SetError(Msg.UpdateErrors(result.Apply.Errors.Count, result.Apply.Errors[0].ToString()));
                        result.CanRetry = true;
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                }

                // ---------------- 7b. back half: contenedores empaquetados ----------------
                // Tras el apply, sobre el mismo plan.
                if (plan.PackedDownloads.Count > 0)
                {
                    // curatedHoles is true when the waste file records zero batches. It goes into
                    // the signature check together with the downloaded signature and the current
                    // index file.
                    bool curatedHoles = PkgWaste.Load(_paths.PkgWasteFile).Batches == 0;
                    PkgSignatureResult sig =
                        PkgSignature.Check(await client.GetPkgSignatureAsync(ct).ConfigureAwait(false), _paths.PkgIndexFile, curatedHoles);
                    result.PkgSignature = sig;
                    Say("pkg firma: " + sig);
                    // This stage runs after a successful loose apply and also after the up-to-date
                    // path, using the same plan.
                    SetState(SessionState.Applying, Msg.PackedBlocks(plan.PackedDownloads.Count));
                    var packedApplier = new PackedApplier(http, channel, _paths, _log) { Concurrency = concurrency };
                    // The signature result is passed to the applier, which can refuse to apply; a
                    // refusal is handled below.
                    PackedApplyResult packedResult = await packedApplier.ApplyAsync(plan, sig, progress, ct).ConfigureAwait(false);
                    result.PackedApply = packedResult;
                    Say(packedResult.Summary());
                    foreach (ApplyError e in packedResult.Errors) Say("  ERROR " + e);
                    if (packedResult.Cancelled)
                    {
                        result.State = SessionState.Cancelled;
                        result.ErrorCode = SessionErrorCode.Cancelled;
                        result.Error = "cancelado";
                        result.CanRetry = true;
                        SetState(SessionState.Cancelled);
                        return;
                    }
                    // A refusal is the only packed failure that is not retryable; the applier's
                    // own text is preferred over the generic refusal message.
                    if (packedResult.Refused)
                    {
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.Update;
                        result.SetError(packedResult.RefusedText ?? Msg.PkgRefused(packedResult.RefusedReason));
                        result.CanRetry = false;
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                    if (packedResult.HasFileInUse)
                    {
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.FileInUse;
                        result.SetError(FileInUseText(configLoad.Config.Game.Exe));
                        result.CanRetry = true;
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                    // Like the loose apply, only the count and the first error go into the
                    // message.
                    if (packedResult.Errors.Count > 0)
                    {
                        result.State = SessionState.Error;
                        result.ErrorCode = SessionErrorCode.Update;
                        result.SetError(Msg.PkgFailed(packedResult.Errors.Count, packedResult.Errors[0].ToString()));
                        result.CanRetry = true;
                        SetState(SessionState.Error, result.ErrorText);
                        return;
                    }
                }

                // Lista empaquetada persistente: el siguiente arranque compara
                // con ella la parte empaquetada del canal.
                if (packedRemote.Count > 0)
                {
                    // Reached only when the packed stage did not fail, since every failure
                    // returned above. A save error only produces a warning and does not fail the
                    // run.
                    try
                    {
                        PackedManifest.FromEntries(_paths.PackedManifestFile, packedRemote).Save();
                    }
                    catch (Exception ex)
                    {
                        _log?.Warn("no se pudo guardar packed_manifest.txt: " + ex.Message);
                    }
                }
                else if (packedUnpublished)
                {
                    // Deleted only when the channel does not publish a packed list; an unreadable
                    // list left packedUnpublished false and keeps the saved file.
                    PackedManifest.Delete(_paths.PackedManifestFile, _log);
                }

                // La revalidación one-shot queda sellada cuando el manifest del
                // canal SÍ publica entradas forzadas (data\Translate*). Si no,
                // seguimos revisando en cada arranque hasta que el contenido
                // obligatorio esté realmente disponible.
                if (plan.LooseRequiredSeen > 0)
                {
                    // LooseRequiredSeen counts the forced data\Translate* entries the planner met
                    // in the manifest; any count above 0 seals the revalidation so it no longer
                    // runs on later starts.
                    StateMigrations.MarkDone(_paths, _log);
                }
                else
                {
                    _log?.Info("migraciones: el canal aún no publica data\\Translate*: la revalidación one-shot sigue pendiente");
                }

                // Read after every apply stage of this pass, just before the closing integrity
                // check.
                result.AppliedCount = applied.Count;
                FinishWithIntegrity(result, applied, configLoad.Config.Game.Exe, Options.Lang, configLoad.Config.Game.TranslateEnabled);
            }
        }

        /// <summary>
        /// Fase de self-update del launcher.
        /// </summary>
        /// <returns>true = la sesión termina aquí con el resultado ya fijado.</returns>
        private async Task<bool> SelfUpdatePhaseAsync(UpdateSessionResult result, UpdatePlan plan, HttpDownloader http,
            PatchChannel channel, AppliedManifest applied, bool required, string requiredWhy, string requiredVersion,
            IProgress<UpdateProgress>? progress, CancellationToken ct)
        {
            // The options decide whether this session can apply the pending root files or only
            // report them.
            SelfUpdateOptions? su = Options.SelfUpdate;
            string names = string.Join(", ", DescribeSelfUpdates(plan));
            if (su == null)
            {
                // Sesión sin opciones de self-update: solo se avisa del pendiente.
                Say("self-update PENDIENTE (esta sesión no lo aplica): " + names);
                // Without self-update options a required update cannot be met in this run, so the
                // run blocks; otherwise it only leaves a notice for the next start.
                if (required)
                {
                    Blocked(result, Msg.UpdateRequiredNoSelfUpdate(
                        "hay que actualizar el launcher: " + requiredWhy + " (esta sesión no puede auto-actualizarse: abre el launcher normal o descárgalo de la web)",
                        ConfigLoadResult.LauncherVersion, requiredVersion));
                    return true;
                }
                result.SetSelfUpdateNotice(Msg.SelfUpdateNextStart());
                return false;
            }

            // SelfUpdating lists each pending root file with its reason and size.
            SetState(SessionState.SelfUpdating, Msg.SelfUpdateFiles(names));
            var selfUpdater = new SelfUpdater(http, channel, _paths, applied, _log);
            SelfUpdateOutcome outcome = await selfUpdater.RunAsync(plan.SelfUpdates, su, progress, ct).ConfigureAwait(false);
            result.SelfUpdate = outcome;
            Say("self-update: " + outcome);

            // Each outcome kind either ends the run (true) or lets it continue to the apply stage
            // (false), possibly with a notice; required decides most of the branches.
            switch (outcome.Kind)
            {
                case SelfUpdateOutcomeKind.ExeApplied:
                    // The relaunch data is handed to the caller, which is expected to start the
                    // new exe. Message is assumed non-null for this kind.
                    result.Relaunch = outcome.Relaunch;
                    result.State = SessionState.Restarting;
                    SetState(SessionState.Restarting, Msg.Restarting(outcome.Message!));
                    return true;
                // The exe was replaced but not relaunched: the run continues on the old process,
                // with a notice asking for a restart when a message is present.
                case SelfUpdateOutcomeKind.ExeAppliedNoRelaunch:
                    if (outcome.Message != null)
                    {
                        result.SetSelfUpdateNotice(Msg.SelfUpdateRestart(outcome.Message));
                    }
                    return false;
                case SelfUpdateOutcomeKind.NotNeeded:
                case SelfUpdateOutcomeKind.LoaderApplied:
                case SelfUpdateOutcomeKind.DryRunOk:
                    // For these kinds an Error means the loader failed; that failure becomes a
                    // notice only.
                    if (outcome.Error != null)
                    {
                        result.SetSelfUpdateNotice(Msg.LoaderFailed(outcome.Error));
                    }
                    // Con update obligatorio, si el exe estaba pendiente y no se
                    // actualizó, la sesión se bloquea.
                    if (required && Find(plan, SelfUpdater.ExeKey) != null && !outcome.ExeUpdated &&
                        outcome.Kind != SelfUpdateOutcomeKind.DryRunOk)
                    {
                        // Blocks only when the exe itself was pending and was not updated, outside
                        // a dry run. Example: required with only a loader item pending, so Find
                        // returns null and the run continues.
                        Blocked(result, Msg.UpdateRequiredFailed(
                            "hay que actualizar el launcher (" + requiredWhy + ") y no se pudo: " + (outcome.Error ?? outcome.Message ?? "?"),
                            ConfigLoadResult.LauncherVersion, requiredVersion, outcome.Error ?? outcome.Message ?? "?"));
                        return true;
                    }
                    return false; // el loader no aborta la sesión
                // Deferred: this pass came from a relaunch and the exe still differs. A required
                // update blocks; otherwise the run continues with a relaunch notice.
                case SelfUpdateOutcomeKind.Deferred:
                    if (required)
                    {
                        Blocked(result, Msg.UpdateRequiredRelaunch(
                            "hay que actualizar el launcher (" + requiredWhy + ") pero esta pasada viene de un relanzamiento (-noreborn) y el exe sigue sin coincidir con el canal: cierra el launcher, ábrelo de nuevo o descárgalo de la web",
                            ConfigLoadResult.LauncherVersion, requiredVersion));
                        return true;
                    }
                    if (outcome.Message != null)
                    {
                        result.SetSelfUpdateNotice(Msg.SelfUpdateRelaunch(outcome.Message));
                    }
                    return false;
                // The outcome carries its attempt number, which reaches both the blocking message
                // and the notice.
                case SelfUpdateOutcomeKind.Blocked:
                    if (required)
                    {
                        Blocked(result, Msg.UpdateRequiredGaveUp(
                            "hay que actualizar el launcher (" + requiredWhy + ") y " + outcome.Message,
                            ConfigLoadResult.LauncherVersion, requiredVersion, outcome.Attempt));
                        return true;
                    }
                    if (outcome.Message != null)
                    {
                        result.SetSelfUpdateNotice(Msg.SelfUpdateGaveUp(outcome.Message, outcome.Attempt));
                    }
                    return false;
                // Error and Cancelled: a required update blocks but stays retryable (CanRetry is
                // overridden after Blocked); otherwise a failure notice is set and the run
                // continues to the apply stage.
                default: // Error, Cancelled
                    if (required)
                    {
                        Blocked(result, Msg.UpdateRequiredFailed(
                            "hay que actualizar el launcher (" + requiredWhy + ") y no se pudo: " + (outcome.Error ?? outcome.Message ?? "?"),
                            ConfigLoadResult.LauncherVersion, requiredVersion, outcome.Error ?? outcome.Message ?? "?"));
                        result.CanRetry = true;
                        return true;
                    }
                    result.SetSelfUpdateNotice(Msg.SelfUpdateFailed(outcome.Error ?? outcome.Message ?? "?"));
                    return false;
            }
        }

        /// <summary>
        /// Looks up a pending self-update item by key, for example the launcher exe, through
        /// SelfUpdater.Find; null means that key is not pending.
        /// </summary>
        private static PlanItem? Find(UpdatePlan plan, string key) =>
            SelfUpdater.Find(plan.SelfUpdates, key);

        /// <summary>
        /// Lazily yields one description per pending root file, in the form "path (reason, size)",
        /// with the size formatted by FormatBytes; callers join the results with commas.
        /// </summary>
        private static IEnumerable<string> DescribeSelfUpdates(UpdatePlan plan)
        {
            foreach (PlanItem item in plan.SelfUpdates)
            {
                yield return item.Entry.Path + " (" + item.Reason + ", " + UpdatePlan.FormatBytes(item.Entry.Size) + ")";
            }
        }

        /// <summary>
        /// Bloqueo duro (UPDATE REQUERIDO): estado propio y sin reintento.
        /// </summary>
        private void Blocked(UpdateSessionResult result, UiText message)
        {
            // Sets a hard block that is not retryable; callers may still override CanRetry
            // afterwards, as the manifest and error branches do. The detail raised with the state
            // is the same message.
            result.State = SessionState.UpdateRequired;
            result.ErrorCode = SessionErrorCode.UpdateRequired;
            result.SetError(message);
            result.CanRetry = false;
            Say("BLOQUEADO: " + message.Text);
            SetState(SessionState.UpdateRequired, message);
        }

        /// <summary>
        /// True when any skipped item is to be adopted into the applied state or any entry is to be
        /// forgotten; in either case the up-to-date path still runs the applier to save them.
        /// </summary>
        private static bool HasAdoptions(UpdatePlan plan)
        {
            foreach (PlanItem item in plan.Skips)
            {
                if (item.AdoptIntoApplied) return true;
            }
            return plan.Forget.Count > 0;
        }

        /// <summary>
        /// Chequeo de integridad y cierre de la sesión (Ready o IntegrityFailed).
        /// </summary>
        private void FinishWithIntegrity(UpdateSessionResult result, AppliedManifest applied, string exeName,
            string lang, bool translateEnabled = true)
        {
            // Shared ending of the skip-update path and of the full pass. Failed ends in a
            // retryable IntegrityFailed; Unknown still ends in Ready, only with a different
            // detail.
            SetState(SessionState.CheckingIntegrity);
            IntegrityResult integrity = IntegrityCheck.Run(_paths, applied, exeName, _log, lang, translateEnabled);
            result.Integrity = integrity;
            Say("integridad: " + integrity);
            if (integrity.Status == IntegrityStatus.Failed)
            {
                result.State = SessionState.IntegrityFailed;
                result.ErrorCode = SessionErrorCode.Integrity;
                // The stored error text is prefixed with "integridad: " while the detail raised
                // with the state is not; both go through IntegrityFailedText.
                result.SetError(IntegrityFailedText("integridad: " + integrity.Detail, integrity));
                result.CanRetry = true;
                SetState(SessionState.IntegrityFailed, IntegrityFailedText(integrity.Detail, integrity));
                return;
            }

            result.State = SessionState.Ready;
            SetState(SessionState.Ready, integrity.Status == IntegrityStatus.Unknown
                ? Msg.IntegrityUnknown()
                : Msg.IntegrityOk());
        }

        /// <summary>
        /// El mensaje cuando hay archivos en uso: si hay clientes del juego
        /// abiertos, cuántos y si alguno no responde.
        /// </summary>
        private UiText FileInUseText(string exeName)
        {
            // Counts the running clients of the game exe in the game directory; none means the
            // locked file is attributed to something other than the game.
            RunningClients running = GameLauncher.DescribeRunning(_paths.GameDir, exeName);
            if (running.Count == 0) return Msg.FileInUse();
            return running.AnyUnresponsive
                ? Msg.GameOpenUpdateHung(running.Count)
                : Msg.GameOpenUpdate(running.Count);
        }

        /// <summary>
        /// El texto del bloqueo duro de integridad. Si todo lo que falla son los
        /// T_Item.ini de data\Translate*, nombra esas carpetas; si no, lista los
        /// archivos que fallan.
        /// </summary>
        private static UiText IntegrityFailedText(string text, IntegrityResult integrity)
        {
            // Suffix that marks a translation item file; its length, 11, is used in the substring
            // below.
            const string itemIni = @"\T_Item.ini";
            var missing = new List<string>();
            var langs = new List<string>();
            foreach (IntegrityItem item in integrity.Items)
            {
                // Only Missing, Mismatch and Unreadable items count as failures; items with any
                // other status are ignored.
                if (item.Status != IntegrityItemStatus.Missing && item.Status != IntegrityItemStatus.Mismatch && item.Status != IntegrityItemStatus.Unreadable)
                {
                    continue;
                }
                missing.Add(item.Path);
                // \data\Translate_eng\T_Item.ini → la carpeta del idioma
                if (item.Path.StartsWith(@"\data\Translate", StringComparison.OrdinalIgnoreCase)
                    && item.Path.EndsWith(itemIni, StringComparison.OrdinalIgnoreCase))
                {
                    // Drops the leading backslash and the suffix. Example:
                    // "\data\Translate_eng\T_Item.ini" has 30 characters, so Substring(1, 30 - 11
                    // - 1 = 18) gives "data\Translate_eng".
                    langs.Add(item.Path.Substring(1, item.Path.Length - itemIni.Length - 1));
                }
            }
            // The translation-specific message is used only when every failing item is a
            // T_Item.ini; a single other failure switches to the generic list of all failing
            // paths.
            if (langs.Count > 0 && langs.Count == missing.Count)
            {
                return Msg.IntegrityTranslate(text, string.Join(" + ", langs));
            }
            return Msg.Integrity(text, missing.Count, string.Join(", ", missing));
        }

        private async Task<ConfigLoadResult> LoadConfigAsync(CancellationToken ct)
        {
            // NoRemoteConfig uses the embedded config without any network access, with the
            // signature marked NotAttempted.
            if (Options.NoRemoteConfig)
            {
                return new ConfigLoadResult(ConfigLoader.LoadEmbedded(), ConfigSource.Embedded, SignatureState.NotAttempted, null, null);
            }
            // The linked source stops the load on either caller cancellation or the global
            // timeout, whichever comes first.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(Options.ConfigTimeout);
            try
            {
                // Mirrors from the options are passed only when non-empty; null lets ConfigLoader
                // choose its own sources.
                return await ConfigLoader.LoadAsync(Options.Mirrors != null && Options.Mirrors.Count > 0 ? Options.Mirrors : null, _log, cts.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // The filter catches only the timeout, when the caller's token is not cancelled;
                // that falls back to the embedded config with SignatureState.Missing and the note
                // "timeout". A caller cancellation propagates to RunAsync instead.
                _log?.Warn("config remota: timeout global; se usa la embebida");
                return new ConfigLoadResult(ConfigLoader.LoadEmbedded(), ConfigSource.Embedded, SignatureState.Missing, null, "timeout");
            }
        }

        /// <summary>
        /// El texto del aviso de mantenimiento para un idioma (ver MaintenanceText).
        /// </summary>
        public static string MaintenanceMessage(LauncherConfig cfg, string? lang) =>
            MaintenanceText(cfg, lang).Text;

        /// <summary>
        /// El aviso de mantenimiento: la línea del primero de los idiomas dados
        /// que la tenga, luego la inglesa y por último cualquiera que haya; si
        /// no hay ninguna, el texto por defecto.
        /// </summary>
        public static UiText MaintenanceText(LauncherConfig cfg, params string?[] langs)
        {
            // Lookup order: each given language in turn (nulls and blank lines skipped), then
            // "en", then the first non-blank line of any language. Example: languages ("es", null)
            // with only an "en" line returns the English line.
            var message = cfg.Maintenance.Message;
            foreach (string? lang in langs)
            {
                if (lang != null && message.TryGetValue(lang, out string? line)
                    && !string.IsNullOrWhiteSpace(line))
                {
                    return UiText.Raw(line);
                }
            }
            if (message.TryGetValue("en", out string? en) && !string.IsNullOrWhiteSpace(en))
            {
                return UiText.Raw(en);
            }
            // Which line wins in this step depends on the dictionary's enumeration order.
            foreach (KeyValuePair<string, string> kv in message)
            {
                if (!string.IsNullOrWhiteSpace(kv.Value))
                {
                    return UiText.Raw(kv.Value);
                }
            }
            return Msg.MaintenanceDefault();
        }

        /// <summary>
        /// Progreso que invoca el manejador en el mismo hilo que informa y se
        /// traga sus excepciones.
        /// </summary>
        private sealed class SyncProgress<T> : IProgress<T>
        {
            /// <summary>
            /// Runs synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts to
            /// the synchronization context captured at construction.
            /// </summary>
            private readonly Action<T> _handler;

            public SyncProgress(Action<T> handler)
            {
                _handler = handler;
            }

            public void Report(T value)
            {
                // A throwing handler is ignored, so a faulty progress consumer cannot break
                // planning or apply.
                try { _handler(value); } catch { }
            }
        }
    }
}
