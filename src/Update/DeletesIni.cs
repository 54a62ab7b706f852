/*
 * Deletes the files listed in the channel's deletes.ini, one relative path per line, skipping
 * blanks, comments and section headers. It refuses paths the planner rules unsafe or protected.
 * Each listed file that exists has its attributes reset to Normal first, so a read-only file can
 * still be removed. Returns the relative paths actually deleted, in file order. Missing files are
 * skipped silently and failed deletions are only logged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Launcher.Core.Diag;
using Launcher.Core.Protocol;

namespace Launcher.Core.Update
{
    /// <summary>
    /// deletes.ini del canal: una ruta relativa del juego por línea (";" y "#" comentan, las
    /// cabeceras [..] se ignoran) que se borra tras una pasada completa. Nunca toca rutas inseguras
    /// ni protegidas.
    /// </summary>
    public static class DeletesIni
    {
        public static IReadOnlyList<string> Apply(ClientPaths paths, Log log)
        {
            var removed = new List<string>();
            string file = paths.DeletesIniFile;
            if (!File.Exists(file)) return removed;
            foreach (string raw in File.ReadAllLines(file))
            {
                string rel = raw.Trim();
                if (rel.Length == 0 || rel[0] == ';' || rel[0] == '#' || rel[0] == '[') continue;
                // The unsafe check sees the trimmed text, while the protected check sees its
                // normalized key.
                if (UpdatePlanner.IsUnsafePath(rel) || UpdatePlanner.IsProtectedPath(ManifestEntry.NormalizeKey(rel)))
                {
                    log?.Warn("deletes.ini: " + rel + " no se toca (ruta insegura o protegida)");
                    continue;
                }
                string path = paths.Resolve(rel);
                try
                {
                    if (!File.Exists(path)) continue;
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                    removed.Add(rel);
                    log?.Info("deletes.ini: borrado " + rel);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    log?.Warn("deletes.ini: no se pudo borrar " + rel + ": " + e.Message);
                }
            }
            return removed;
        }
    }
}
