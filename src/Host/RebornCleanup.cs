using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Launcher.Core.Diag;

namespace Launcher.Core.Host
{
    /// <summary>
    /// Limpieza de la copia anterior del launcher (_Launcher.exe) que deja la autoactualización
    /// (SelfUpdater.SwapExecutable). Tras el relanzamiento (-noreborn --reborn-parent pid) se espera a
    /// que el proceso anterior termine; en un arranque normal la copia que quedara se borra igual,
    /// salvo que sea el propio exe que corre.
    /// </summary>
    public static class RebornCleanup
    {
        public static readonly TimeSpan ParentWait = TimeSpan.FromSeconds(10);

        /// <returns>Una nota corta para la línea de arranque.</returns>
        public static string Run(bool noReborn, string gameDir, Log log, int rebornParentPid)
        {
            string reborn = new ClientPaths(gameDir).RebornExeFile;
            string waited = string.Empty;
            if (noReborn && rebornParentPid > 0)
                waited = WaitForParent(rebornParentPid) ? "padre " + rebornParentPid + " cerrado, " : "padre " + rebornParentPid + " sigue abierto, ";
            if (!File.Exists(reborn)) return "reborn: " + waited + "sin copia anterior";
            string self = Assembly.GetEntryAssembly()?.Location;
            if (self != null && string.Equals(Path.GetFullPath(self), Path.GetFullPath(reborn), StringComparison.OrdinalIgnoreCase))
                return "reborn: corre desde " + Path.GetFileName(reborn) + ", no se borra";
            try
            {
                File.SetAttributes(reborn, FileAttributes.Normal);
                File.Delete(reborn);
                log?.Info("reborn: " + reborn + " borrado");
                return "reborn: " + waited + Path.GetFileName(reborn) + " borrado";
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                log?.Warn("reborn: no se pudo borrar " + reborn + ": " + e.Message);
                return "reborn: " + waited + "no se pudo borrar " + Path.GetFileName(reborn) + " (" + e.Message + ")";
            }
        }

        /// <summary>true si el proceso ya no está (o termina dentro de la espera).</summary>
        private static bool WaitForParent(int pid)
        {
            try
            {
                using (Process p = Process.GetProcessById(pid))
                    return p.WaitForExit((int)ParentWait.TotalMilliseconds);
            }
            catch (ArgumentException) { return true; }
            catch (InvalidOperationException) { return true; }
        }
    }
}
