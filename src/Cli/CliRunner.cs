using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Launcher.Core.Config;
using Launcher.Core.Diag;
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
            cliArgs = args ?? new string[0];
            if (cliArgs.Length == 0) return false;
            foreach (string c in Commands)
            {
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
            ClientPaths paths = o.Dir != null ? new ClientPaths(o.Dir) : LauncherPaths.Default;
            try
            {
                switch (o.Command)
                {
                    case "pin": return Pin(o, paths, output);
                    case "update": return Update(o, paths, output, false);
                    case "selfupdate": return Update(o, paths, output, true);
                    default:
                        output.WriteLine("comando desconocido: " + o.Command + " (" + string.Join(", ", Commands) + ")");
                        return 2;
                }
            }
            catch (Exception e)
            {
                output.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Una sesión de actualización sobre la carpeta del juego (o solo la autoactualización de este
        /// exe): imprime sus líneas de información y, con --verbose, los estados y el progreso.
        /// </summary>
        private static int Update(CliOptions o, ClientPaths paths, TextWriter output, bool selfUpdateOnly)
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
                SelfUpdate = selfUpdateOnly ? new SelfUpdateOptions
                {
                    ExePath = Path.GetFullPath(Assembly.GetEntryAssembly()?.Location ?? paths.LauncherExeFile),
                    DryRun = o.DryRun,
                    PrepareRelaunch = false
                } : null
            };
            var session = new UpdateSession(paths, options, new Log(paths.LogsDir));
            object gate = new object();
            DateTime lastProgress = DateTime.MinValue;
            session.Info += line => { lock (gate) output.WriteLine(line); };
            if (o.Verbose)
            {
                session.StateChanged += (state, detail) => { lock (gate) output.WriteLine("estado: " + state + (detail != null ? " — " + detail.Text : string.Empty)); };
            }
            var progress = new Progress(p =>
            {
                if (!o.Verbose || (DateTime.UtcNow - lastProgress).TotalSeconds < 1 && p.Phase != UpdatePhase.Done) return;
                lastProgress = DateTime.UtcNow;
                lock (gate) output.WriteLine("progreso: " + p.Phase + " " + p.FilesDone + "/" + p.FilesTotal
                    + (p.BytesTotal > 0 ? " " + UpdatePlan.FormatBytes(p.BytesDone) + "/" + UpdatePlan.FormatBytes(p.BytesTotal) : string.Empty)
                    + (p.CurrentFile != null ? " " + p.CurrentFile : string.Empty));
            });

            UpdateSessionResult r = session.RunAsync(progress, CancellationToken.None).GetAwaiter().GetResult();
            if (o.DryRun && r.Plan != null)
            {
                foreach (PlanItem item in r.Plan.All())
                    if (item.Action != PlanAction.Skip) output.WriteLine("  " + item);
            }
            if (r.Plan != null && r.Plan.IsUpToDate && !o.DryRun) output.WriteLine("al día: nada que descargar");
            if (r.SelfUpdateNotice != null) output.WriteLine("aviso: " + r.SelfUpdateNotice);
            bool ok = r.State == SessionState.Ready || r.State == SessionState.UpToDate || r.State == SessionState.Planned;
            output.WriteLine("resultado: " + r.State + (ok ? string.Empty : " (" + r.ErrorCode + "): " + (r.Error ?? "?")));
            return ok ? 0 : r.ErrorCode == SessionErrorCode.Usage ? 2 : 1;
        }

        /// <summary>Progreso que se atiende en el mismo hilo que informa.</summary>
        private sealed class Progress : IProgress<UpdateProgress>
        {
            private readonly Action<UpdateProgress> _handler;
            public Progress(Action<UpdateProgress> handler) { _handler = handler; }
            public void Report(UpdateProgress value) { _handler(value); }
        }

        /// <summary>Fija (o quita con --clear) el canal en las preferencias de la carpeta del juego.</summary>
        private static int Pin(CliOptions o, ClientPaths paths, TextWriter output)
        {
            LauncherPrefs prefs = LauncherPrefs.Load(paths.PrefsFile);
            if (o.ClearPin)
            {
                prefs.Channel = null;
                prefs.Save(paths.PrefsFile);
                output.WriteLine("canal fijado quitado (" + paths.PrefsFile + ")");
                return 0;
            }
            string channel = o.Channel ?? (o.Positional.Count > 0 ? o.Positional[0] : null);
            if (!LauncherConfig.IsValidChannelRoot(channel))
            {
                output.WriteLine("canal inválido: " + (channel ?? "(ninguno)") + " — uso: pin <canal> | pin --clear");
                return 2;
            }
            prefs.Channel = channel.Trim();
            prefs.Save(paths.PrefsFile);
            output.WriteLine("canal fijado: " + prefs.Channel + " (" + paths.PrefsFile + ")");
            return 0;
        }
    }
}
