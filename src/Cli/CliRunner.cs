/*
 * Runs the launcher without a window: IsCliInvocation decides from the first argument whether a
 * command was given, and Run parses the options, picks the game folder, and dispatches to one
 * handler per command. Every handler writes its own lines to the given writer and returns an exit
 * code. Verify with --repair hands the keys of failing files to Update, which runs a normal update
 * session that downloads only those keys. Any exception that escapes a handler is caught in Run
 * and turned into an "error:" line and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Launcher.Core.Config;
using Launcher.Core.Diag;
using Launcher.Core.Game;
using Launcher.Core.Lang;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Launcher.Core.State;
using Launcher.Core.Update;

namespace Launcher.Core.Cli
{
    /// <summary>
    /// Modo sin ventana: el primer argumento es un comando; escribe en la consola y devuelve
    /// el código de salida (0 = bien, 1 = fallo, 2 = uso incorrecto).
    /// </summary>
    public static class CliRunner
    {
        public static readonly string[] Commands = { "update", "selfupdate", "verify", "blocks", "play", "pin" };

        public static bool IsCliInvocation(string[] args, out string[] cliArgs)
        {
            // A null argument array is treated as empty, so the caller always gets a non-null
            // cliArgs back and an empty command line never counts as a CLI call.
            cliArgs = args ?? new string[0];
            if (cliArgs.Length == 0) return false;
            foreach (string c in Commands)
            {
                // Only the first argument is checked, and case is ignored, so "Update" or "VERIFY"
                // also select the windowless mode.
                if (string.Equals(cliArgs[0], c, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        public static int Run(string[] cliArgs)
        {
            return Run(cliArgs, Console.Out);
        }

        public static int Run(string[] cliArgs, TextWriter output)
        {
            CliOptions o = CliOptions.Parse(cliArgs);
            // --dir points every path at another game folder; without it the launcher's default
            // folder is used.
            ClientPaths paths = o.Dir != null ? new ClientPaths(o.Dir) : LauncherPaths.Default;
            try
            {
                switch (o.Command)
                {
                    case "pin": return Pin(o, paths, output);
                    case "update": return Update(o, paths, output, false);
                    case "selfupdate": return Update(o, paths, output, true);
                    case "verify": return Verify(o, paths, output);
                    case "blocks": return Blocks(o, paths, output);
                    case "play": return Play(o, paths, output);
                    // A command that IsCliInvocation would reject can only get here through a
                    // direct call to Run; it is a usage error and returns 2.
                    default:
                        output.WriteLine("comando desconocido: " + o.Command + " (" + string.Join(", ", Commands) + ")");
                        return 2;
                }
            }
            catch (Exception e)
            {
                // Only the message is printed, so a failure in any command ends with a single line
                // and exit code 1, never an unhandled exception.
                output.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Una sesión de actualización sobre la carpeta del juego (o solo la autoactualización de este
        /// exe): imprime sus líneas de información y, con --verbose, los estados y el progreso.
        /// </summary>
        private static int Update(CliOptions o, ClientPaths paths, TextWriter output, bool selfUpdateOnly, ISet<string> forceKeys = null)
        {
            LauncherPrefs prefs = LauncherPrefs.Load(paths.PrefsFile);
            var options = new UpdateSessionOptions
            {
                Lang = (o.Lang ?? prefs.Lang)?.Trim().ToLowerInvariant(),
                ChannelRootPath = o.Channel,
                PinnedChannel = prefs.Channel,
                Mirrors = o.Mirrors.Count > 0 ? o.Mirrors : null,
                NoRemoteConfig = o.NoRemoteConfig,
                Concurrency = o.Concurrency ?? prefs.Concurrency,
                LimitKbps = o.LimitKbps ?? prefs.LimitKbps,
                SkipUpdate = o.NoUpdate,
                DryRun = o.DryRun,
                BypassMaintenance = o.BypassMaintenance,
                SelfUpdateOnly = selfUpdateOnly,
                ForceKeys = forceKeys,
                SelfUpdate = selfUpdateOnly ? new SelfUpdateOptions
                {
                    ExePath = paths.LauncherExeFile,
                    DryRun = o.DryRun,
                    PrepareRelaunch = false
                } : null
            };
            var session = new UpdateSession(paths, options, new Log(paths.LogsDir));
            // Info, StateChanged and progress callbacks can arrive from different threads. This
            // lock keeps their lines whole and also guards lastProgress.
            object gate = new object();
            DateTime lastProgress = DateTime.MinValue;
            session.Info += line => { lock (gate) output.WriteLine(line); };
            if (o.Verbose)
            {
                session.StateChanged += (state, detail) => { lock (gate) output.WriteLine("estado: " + state + (detail != null ? " — " + detail.Text : string.Empty)); };
            }
            var progress = new Progress(p =>
            {
                if (!o.Verbose) return;
                lock (gate)
                {
                    // Verbose progress is throttled to at most one line per second, but the Done
                    // phase always prints. lastProgress starts at MinValue, so the first report
                    // always prints. For example, reports at 0.0 s, 0.4 s and 1.1 s print the
                    // first and the third.
                    if ((DateTime.UtcNow - lastProgress).TotalSeconds < 1 && p.Phase != UpdatePhase.Done) return;
                    lastProgress = DateTime.UtcNow;
                    output.WriteLine("progreso: " + p.Phase + " " + p.FilesDone + "/" + p.FilesTotal
                        + (p.BytesTotal > 0 ? " " + UpdatePlan.FormatBytes(p.BytesDone) + "/" + UpdatePlan.FormatBytes(p.BytesTotal) : string.Empty)
                        + (p.CurrentFile != null ? " " + p.CurrentFile : string.Empty));
                }
            });

            // The command waits synchronously for the session to finish, with no cancellation.
            UpdateSessionResult r = session.RunAsync(progress, CancellationToken.None).GetAwaiter().GetResult();
            // A dry run lists each planned item except the skipped ones, so the user sees what a
            // real run would change.
            if (o.DryRun && r.Plan != null)
            {
                foreach (PlanItem item in r.Plan.All())
                    if (item.Action != PlanAction.Skip) output.WriteLine("  " + item);
            }
            if (r.Plan != null && r.Plan.IsUpToDate && !o.DryRun) output.WriteLine("al día: nada que descargar");
            if (r.SelfUpdateNotice != null) output.WriteLine("aviso: " + r.SelfUpdateNotice);
            // Planned counts as success alongside Ready and UpToDate. Any other state is reported
            // with its error code and message.
            bool ok = r.State == SessionState.Ready || r.State == SessionState.UpToDate || r.State == SessionState.Planned;
            output.WriteLine("resultado: " + r.State + (ok ? string.Empty : " (" + r.ErrorCode + "): " + (r.Error ?? "?")));
            // A session that failed with a Usage error maps to exit code 2, like bad command-line
            // use. Every other failure maps to 1.
            return ok ? 0 : r.ErrorCode == SessionErrorCode.Usage ? 2 : 1;
        }

        /// <summary>
        /// Las dos capas como las verifica la ventana: lo suelto contra el manifiesto aplicado y las filas
        /// de packed_manifest.txt contra pkg.idx. --deep lee además las entradas del paquete de las que
        /// depende lo suelto, --deep-all todo el pkg.idx, --pkg-report guarda ese resultado y --repair
        /// fuerza a bajar lo que falla con una sesión de actualización.
        /// </summary>
        private static int Verify(CliOptions o, ClientPaths paths, TextWriter output)
        {
            var log = new Log(paths.LogsDir);
            // The applied manifest and the packed list are read from the game folder. A missing or
            // unreadable pkg.idx only disables the checks that need it.
            AppliedManifest applied = AppliedManifest.Load(paths, log);
            PkgIndex index = null;
            if (File.Exists(paths.PkgIndexFile))
            {
                try { index = PkgIndex.Load(paths.PkgIndexFile); }
                catch (Exception e) { output.WriteLine("pkg.idx ilegible: " + e.Message); }
            }
            // The package reader is opened only when there is an index and a deep check was asked
            // for. Otherwise it stays null and no package data is read.
            PkgReader reader = index != null && (o.Deep || o.DeepAll) ? new PkgReader(paths.GameDir) : null;

            PackedVerifyResult packed = null;
            PackedManifest packedRows = PackedManifest.Load(paths, log);
            // Packed rows are checked only when both the list and the index exist.
            if (packedRows.Count > 0 && index != null)
            {
                packed = PackedVerifier.Run(paths.GameDir, index, packedRows.Entries.Values, null, CancellationToken.None);
                output.WriteLine("empaquetados: " + packed.Summary());
                foreach (string line in packed.Lines) output.WriteLine(line);
            }
            VerifyResult loose = null;
            if (applied.Count > 0)
            {
                loose = LooseVerifier.Run(paths, applied, index, null, CancellationToken.None,
                    ConfigLoader.LoadEmbedded().Game.LangIni, o.Deep ? reader : null);
                output.WriteLine("sueltos: " + loose.Summary());
                foreach (string line in loose.Lines) output.WriteLine(line);
            }
            // --deep leaves its result on the loose check. --deep-all below replaces it with a
            // full scan, so the report and the final verdict use the broadest deep result
            // available.
            PkgDeepResult deep = loose?.Deep;
            if (o.DeepAll)
            {
                if (index == null) output.WriteLine("sin pkg.idx: no hay paquete que verificar");
                else
                {
                    // reader is not null here because index exists and DeepAll is set, which are
                    // the two conditions under which it was created.
                    deep = PkgVerifier.VerifyAll(reader, index, null, CancellationToken.None);
                    output.WriteLine(deep.Summary());
                    foreach (PkgIssue issue in deep.Issues) output.WriteLine("  " + issue);
                }
            }
            if (o.PkgReport != null)
            {
                var report = new StringBuilder();
                report.AppendLine(deep != null ? deep.Summary() : "sin verificación profunda (usa --deep o --deep-all)");
                if (deep != null) foreach (PkgIssue issue in deep.Issues) report.AppendLine(issue.ToString());
                // The report is written as UTF-8 without a BOM. Without a deep result it still
                // records why it is empty.
                File.WriteAllText(o.PkgReport, report.ToString(), new UTF8Encoding(false));
                output.WriteLine("informe: " + o.PkgReport);
            }
            // When no layer had anything to check, the command fails with 1 rather than reporting
            // success.
            if (loose == null && packed == null && deep == null)
            {
                output.WriteLine(Msg.VerifyNothing().Text);
                return 1;
            }

            // A layer that did not run counts as sound. Loose files also fail when any of them
            // cannot be repaired, even if the rest are fine.
            bool sound = (loose == null || (loose.AllOk && !loose.HasUnrepairable))
                && (packed == null || packed.AllOk) && (deep == null || deep.Issues.Count == 0);
            output.WriteLine(sound ? "verificación: todo bien" : "verificación: hay archivos que fallan");
            // Exit code 0 if everything passed. If something failed and --repair was not given,
            // the result is 1.
            if (sound || !o.Repair) return sound ? 0 : 1;

            // Keys from both layers are merged with ordinal comparison, so a file reported by both
            // layers is downloaded only once.
            var repairKeys = new HashSet<string>(StringComparer.Ordinal);
            if (loose != null) repairKeys.UnionWith(loose.RepairKeys);
            if (packed != null) repairKeys.UnionWith(packed.RepairKeys);
            // Damage found only by the deep package check produces no repair keys, so repair
            // cannot fix it.
            if (repairKeys.Count == 0)
            {
                output.WriteLine("reparar: nada que se arregle bajándolo del canal (el paquete está dañado: reinstala el cliente)");
                return 1;
            }
            output.WriteLine("reparar: " + repairKeys.Count + " archivo(s)");
            // The repair run is a normal update session restricted to these keys, and its exit
            // code becomes the result of verify.
            return Update(o, paths, output, false, repairKeys);
        }

        /// <summary>
        /// Mete en el paquete los bloques .gfb de una carpeta (su ruta relativa es la del archivo),
        /// contrastados con su fila si se da la lista empaquetada; ningún bloque malo llega a PkgWriter.
        /// </summary>
        private static int Blocks(CliOptions o, ClientPaths paths, TextWriter output)
        {
            // A missing or nonexistent --blocks folder is a usage error (2).
            if (o.Blocks == null || !Directory.Exists(o.Blocks))
            {
                output.WriteLine("uso: blocks --blocks <carpeta con .gfb> [--manifest <lista empaquetada>]");
                return 2;
            }
            Dictionary<string, ManifestEntry> rows = null;
            if (o.ManifestFile != null)
            {
                byte[] raw = File.ReadAllBytes(o.ManifestFile);
                IReadOnlyList<ManifestEntry> list = Bzip2Util.HasBzip2Magic(raw)
                    ? ManifestParser.ParseBz2(new MemoryStream(raw))
                    : ManifestParser.Parse(new UTF8Encoding(false).GetString(raw).TrimStart('\uFEFF'));
                rows = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);
                // When keys repeat in the list, the last row wins.
                foreach (ManifestEntry e in list) rows[e.Key] = e;
            }

            string root = Path.GetFullPath(o.Blocks).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var writes = new List<PackedWrite>();
            foreach (string file in Directory.GetFiles(root, "*.gfb", SearchOption.AllDirectories))
            {
                // The relative path is the file path minus the root, its separator and the ".gfb"
                // extension, with forward slashes turned into backslashes. For example, root C:\b
                // and file C:\b\data\x.gfb give "data\x".
                string rel = file.Substring(root.Length + 1, file.Length - root.Length - 1 - ".gfb".Length).Replace('/', '\\');
                try
                {
                    ManifestEntry row = null;
                    // With a manifest, every block must have a row under its normalized key. A
                    // missing one throws and rejects the whole batch. Without a manifest, row
                    // stays null.
                    if (rows != null && !rows.TryGetValue(PkgIndex.NormalizeKey(rel), out row))
                        throw new InvalidDataException(rel + " no está en " + o.ManifestFile);
                    writes.Add(GfbBlock.Load(file).ToPackedWrite(rel, row));
                    output.WriteLine("bloque " + rel);
                }
                catch (InvalidDataException e)
                {
                    // The first rejected block ends the command with 1 before anything is written,
                    // because writes are only collected at this point.
                    output.WriteLine("RECHAZADO " + e.Message + ": el paquete no se toca");
                    return 1;
                }
            }
            if (writes.Count == 0)
            {
                output.WriteLine("no hay bloques .gfb en " + root);
                return 1;
            }

            // Any journal left by an earlier interrupted write is recovered before the new batch
            // is applied.
            PkgRecovery recovery = PkgWriter.Recover(paths.PkgJournalFile);
            if (recovery.HadJournal) output.WriteLine("pkg: " + recovery.Detail);
            PkgWriteResult result = new PkgWriter(paths.GameDir, paths.PkgJournalFile).Apply(writes);
            // Como en PackedApplier: lo que la tanda deja huérfano cuenta para el paquete.
            PkgWaste waste = PkgWaste.Load(paths.PkgWasteFile);
            // Orphaned bytes from this batch are added to the running waste total, which is kept
            // in its own file across runs.
            waste.Add(result.OrphanBytes);
            waste.Save(paths.PkgWasteFile);
            output.WriteLine("pkg: " + result);
            return 0;
        }

        /// <summary>
        /// Lanza el juego como lo hace la ventana: login (ambos o ninguno), connect.ini y el idioma del
        /// cliente antes de lanzar, y el exe de la config con EasyFun -a -p y el token de lanzamiento.
        /// </summary>
        private static int Play(CliOptions o, ClientPaths paths, TextWriter output)
        {
            var log = new Log(paths.LogsDir);
            // The account name is trimmed but the password is not, so spaces in a password are
            // kept.
            string user = (o.Account ?? string.Empty).Trim(), pass = o.Password ?? string.Empty;
            bool hasCreds = user.Length > 0 || pass.Length > 0;
            // Credentials are all or nothing: giving just one of them, or an invalid value, is
            // refused with exit code 2 before any file is touched.
            if (hasCreds)
            {
                UiText refusal = null;
                if (user.Length == 0 || pass.Length == 0) refusal = Msg.PlayNeedBoth();
                else if (!GameLauncher.IsValidCredentialValue(user, out string userError)) refusal = Msg.BadUser(userError ?? string.Empty);
                else if (!GameLauncher.IsValidCredentialValue(pass, out string passError)) refusal = Msg.BadPassword(passError ?? string.Empty);
                if (refusal != null) { output.WriteLine(refusal.Text); return 2; }
            }

            LauncherConfig cfg = o.NoRemoteConfig ? ConfigLoader.LoadEmbedded()
                : ConfigLoader.LoadAsync(o.Mirrors.Count > 0 ? o.Mirrors : null, log, CancellationToken.None).GetAwaiter().GetResult().Config;
            string server = cfg.Game.Server;
            // An invalid --server is ignored and the configured server is used instead. Only the
            // server actually chosen is validated, and a bad one returns 2.
            if (!string.IsNullOrEmpty(o.Server) && ConnectIni.IsValidServer(o.Server, out _)) server = o.Server;
            if (!ConnectIni.IsValidServer(server, out string serverError))
            {
                output.WriteLine(Msg.PlayBadServer(serverError ?? string.Empty).Text);
                return 2;
            }

            LauncherPrefs prefs = LauncherPrefs.Load(paths.PrefsFile);
            // An invalid --lang also falls back to the saved preference rather than failing.
            string lang = o.Lang != null && LangIni.IsValidCode(o.Lang) ? o.Lang.Trim().ToLowerInvariant() : prefs.Lang;
            string langIni = paths.LangIniFile(cfg.Game.LangIni);
            try
            {
                output.WriteLine("connect.ini " + (ConnectIni.Write(paths.GameDir, server) ? "escrito" : "sin cambios") + " Server=" + server);
                if (lang != null)
                {
                    bool wrote = LangIni.WriteClientLanguage(langIni, lang, cfg.Game.TranslateEnabled);
                    output.WriteLine(cfg.Game.LangIni + " Lang=" + LangIni.Normalize(lang) + (wrote ? " escrito" : " sin cambios"));
                }
                else
                {
                    // With no language chosen, only the translate flag is written, and the
                    // client's current language is read back so that the launch request still
                    // carries one.
                    LangIni.WriteTranslateEnabled(langIni, cfg.Game.TranslateEnabled);
                    lang = LangIni.Read(langIni);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                output.WriteLine(Msg.PlayWriteFailed(e.Message).Text);
                return 1;
            }

            var request = new GameLaunchRequest(paths.GameDir, cfg.Game.Exe)
            {
                Account = hasCreds ? user : null,
                Password = hasCreds ? pass : null,
                Lang = lang
            };
            try
            {
                GameLaunchResult launched = GameLauncher.Launch(request, log);
                // The arguments are printed from their masked form, so the password does not
                // appear on the console. Any clients already running are counted, but the launch
                // still goes ahead.
                output.WriteLine("juego lanzado pid=" + launched.Pid + " args=" + launched.ArgumentsMasked
                    + (launched.AlreadyRunning.Count > 0 ? " (" + launched.AlreadyRunning.Count + " cliente(s) ya abiertos)" : string.Empty));
                return 0;
            }
            catch (GameLaunchException e)
            {
                // A localized text is preferred when the exception carries one; otherwise the raw
                // message is used.
                output.WriteLine(e.Kind + ": " + (e.Text?.Text ?? e.Message));
                return 1;
            }
        }

        /// <summary>Progreso que se atiende en el mismo hilo que informa.</summary>
        private sealed class Progress : IProgress<UpdateProgress>
        {
            private readonly Action<UpdateProgress> _handler;
            /// <summary>
            /// Unlike Progress&lt;T&gt;, this runs the handler directly on the reporting thread and
            /// captures no synchronization context, which a console process does not have anyway.
            /// That is why the handler takes the shared lock itself.
            /// </summary>
            public Progress(Action<UpdateProgress> handler) { _handler = handler; }
            public void Report(UpdateProgress value) { _handler(value); }
        }

        /// <summary>Fija (o quita con --clear) el canal en las preferencias de la carpeta del juego.</summary>
        private static int Pin(CliOptions o, ClientPaths paths, TextWriter output)
        {
            LauncherPrefs prefs = LauncherPrefs.Load(paths.PrefsFile);
            if (o.ClearPin)
            {
                // --clear is handled before any channel argument, so "pin --clear x" only removes
                // the pin.
                prefs.Channel = null;
                prefs.Save(paths.PrefsFile);
                output.WriteLine("canal fijado quitado (" + paths.PrefsFile + ")");
                return 0;
            }
            // The channel comes from --channel or, if that is missing, from the first positional
            // argument.
            string channel = o.Channel ?? (o.Positional.Count > 0 ? o.Positional[0] : null);
            if (!LauncherConfig.IsValidChannelRoot(channel))
            {
                output.WriteLine("canal inválido: " + (channel ?? "(ninguno)") + " — uso: pin <canal> | pin --clear");
                return 2;
            }
            // The validated channel is trimmed before saving.
            prefs.Channel = channel.Trim();
            prefs.Save(paths.PrefsFile);
            output.WriteLine("canal fijado: " + prefs.Channel + " (" + paths.PrefsFile + ")");
            return 0;
        }
    }
}
