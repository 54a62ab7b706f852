/*
 * Starts the launcher process either as a headless command or as the windowed UI. When CliRunner
 * recognises CLI arguments, its exit code is returned at once. Otherwise the launch options are
 * parsed, the UI language is resolved and a background cleanup task is started. Then MainForm is
 * shown if a WebView2 runtime version is found, or FallbackForm if not. After the message loop
 * ends, Run performs any pending relaunch, waits up to 15 seconds for the cleanup result, writes
 * one startup log line and turns the screenshot and self-test flags into an exit code.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Launcher.UI.Hosting;
using Launcher.Core;
using Launcher.Core.Lang;
using Launcher.Core.Diag;
using Launcher.Core.Cli;
using Launcher.Core.Update;
using Launcher.Core.Host;

namespace Launcher.UI
{
    public static class App
    {
        public static string GameDir { get { return LauncherPaths.GameDir; } }
        public static string LogsDir { get { return LauncherPaths.LogsDir; } }
        /// <summary>
        /// This flag, ScreenshotDone and PendingRelaunch are only read after Application.Run
        /// returns, so they must be set before the form closes to have any effect.
        /// </summary>
        public static bool SelfTestPassed { get; set; }
        public static string SelfTestReport { get; set; }
        public static bool ScreenshotDone { get; set; }
        /// <summary>
        /// Run() reads this after the message loop to launch the new version.
        /// </summary>
        public static RelaunchInfo PendingRelaunch { get; set; }
        /// <summary>
        /// Stays "en" until Run resolves it from --ui-lang and the current UI culture; it also
        /// picks the language of the relaunch-failure dialog.
        /// </summary>
        public static string UiLang { get; set; } = "en";

        [STAThread]
        public static int Run(string[] args)
        {
            // Con argumentos CLI => modo headless, sin abrir ventana.
            string[] cliArgs;
            if (CliRunner.IsCliInvocation(args, out cliArgs))
            {
                return CliRunner.Run(cliArgs);
            }

            // These two calls come before any form is created, which WinForms requires for
            // SetCompatibleTextRenderingDefault.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var options = LaunchOptions.Parse(args);
            UiLang = UiStrings.Resolve(options.UiLang, System.Globalization.CultureInfo.CurrentUICulture);

            // Limpieza de la copia REBORN en segundo plano mientras arranca la ventana.
            // Se recoge el resultado al cerrar para dejarlo en la nota de arranque.
            var rebornTask = System.Threading.Tasks.Task.Run(() =>
                RebornCleanup.Run(options.NoReborn, GameDir, null, options.RebornParentPid));

            // Seeded with the loader check result; relaunch and cleanup results are appended
            // later, separated by " | ".
            StartupNotes = WebView2LoaderRepair.Ensure(GameDir).ToString();

            string wvFailReason = null;
            // With --force-fallback the runtime probe is skipped, so FallbackForm gets null; after
            // a failed probe it gets the exception message, or an empty string.
            string version = options.ForceFallback ? null : TryGetWebView2Version(out wvFailReason);

            if (version != null)
                Application.Run(new MainForm(options, version));
            else
                Application.Run(new FallbackForm(options, options.ForceFallback ? null : (wvFailReason ?? string.Empty)));

            // Self-update: si MainForm dejó PendingRelaunch, se lanza la nueva versión.
            var relaunch = PendingRelaunch;
            if (relaunch != null)
            {
                try
                {
                    int newPid = SelfUpdater.Relaunch(relaunch, Log);
                    StartupNotes += " | relaunched pid=" + newPid;
                }
                catch (Exception relEx)
                {
                    Log.Error("self-update: no se pudo relanzar " + relaunch, relEx);
                    // The dialog has its own try so a failure to show it cannot stop the cleanup
                    // wait, the log line or the return.
                    try { MessageBox.Show(UiLanguage.Load(UiLang, null).Tx(Msg.DialogRestartFailed(relEx.Message)), "GF Exile Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch { }
                }
            }

            // If the task is not done within 15000 ms, Wait returns false and nothing is appended;
            // any exception from the task is swallowed.
            try { if (rebornTask.Wait(15000)) StartupNotes += " | " + rebornTask.Result; } catch { }

            // Describe masks account and password as ***, so their values are kept out of this
            // line.
            Log.Info("startup args=[" + options.Describe() + "] " + StartupNotes
                     + (SelfTestReport != null ? " selftest-play=" + SelfTestReport : "")
                     + (options.Screenshot != null ? " screenshot=" + (ScreenshotDone ? "ok" : "FALLO") : ""));

            // Ruta de self-update: el nuevo proceso es responsable de la salida.
            if (relaunch != null)
            {
                return 0;
            }

            // Screenshot mode takes precedence and returns 0 or 4; self-test returns 0 or 3; any
            // other run returns 0.
            if (options.Screenshot != null)
                return ScreenshotDone ? 0 : 4;
            if (!options.SelfTest) return 0;
            return SelfTestPassed ? 0 : 3;
        }

        /// <summary>
        /// Returns the available WebView2 runtime version string, or null with reason set to the
        /// exception message if the call throws.
        /// </summary>
        private static string TryGetWebView2Version(out string reason)
        {
            try
            {
                reason = null;
                return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null);
            }
            catch (Exception ex)
            {
                reason = ex.Message;
                return null;
            }
        }

        public static string StartupNotes { get; private set; } = string.Empty;
        private static Log _log;
        /// <summary>
        /// Created lazily on first use; 1 MiB per file, with 3 kept.
        /// </summary>
        public static Log Log { get { return _log ?? (_log = new Log(LogsDir, "launcher", Log.DefaultMaxBytes, Log.DefaultKeep)); } }

        /// <summary>
        /// Writes an info line through the shared, lazily created Log.
        /// </summary>
        public static void TryAppendLog(string line) { Log.Info(line); }
    }
}
