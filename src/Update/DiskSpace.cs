using System;
using System.IO;

namespace Launcher.Core.Update
{
    /// <summary>Espacio que necesita un plan en la unidad de la carpeta del juego.</summary>
    public static class DiskSpace
    {
        /// <summary>
        /// Hace falta lo que crece el juego (descarga menos lo que sustituye) más, por cada descarga en
        /// paralelo, el .bz2 y el .tmp del archivo más grande. <paramref name="free"/> es −1 si no se
        /// puede leer, y entonces se deja pasar.
        /// </summary>
        public static bool TryCheck(string gameDir, long downloadBytes, long replacedBytes, long maxDownloadSize,
            int concurrency, out long need, out long free, out string error)
        {
            need = Math.Max(0, downloadBytes - replacedBytes) + 2L * Math.Max(0, maxDownloadSize) * Math.Max(1, concurrency);
            free = -1;
            error = null;
            try
            {
                string full = Path.GetFullPath(gameDir);
                DriveInfo best = null;
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    string root = d.RootDirectory.FullName;
                    if (full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                        && (best == null || root.Length > best.RootDirectory.FullName.Length) && d.IsReady)
                        best = d;
                }
                if (best == null) { error = "no se encuentra la unidad de " + gameDir; return true; }
                free = best.AvailableFreeSpace;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                error = "no se pudo leer el espacio libre: " + e.Message;
                free = -1;
                return true;
            }
            if (free >= need) return true;
            error = "espacio insuficiente en " + gameDir + ": hacen falta " + UpdatePlan.FormatBytes(need)
                + " y hay " + UpdatePlan.FormatBytes(free) + " libres";
            return false;
        }
    }
}
