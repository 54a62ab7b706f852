using System;
using System.Globalization;
using System.IO;

namespace Launcher.Core.State
{
    /// <summary>
    /// Rondas de migración de estado local (`state/migrations.txt`). Una migración = una
    /// decisión que hay que tomar UNA vez sobre estado ya escrito por versiones anteriores y
    /// que luego no debe repetirse.
    /// </summary>
    public static class StateMigrations
    {
        /// <summary>
        /// Versión actual del conjunto de migraciones. v1: re-validación de todos los
        /// ficheros traducidos sueltos.
        /// </summary>
        public const int CurrentVersion = 1;

        public const string FileName = "migrations.txt";

        private const string Key = "stateVersion";

        public static string FileFor(ClientPaths paths)
        {
            return Path.Combine(paths.StateDir, FileName);
        }

        /// <summary>Versión registrada en disco; 0 si no hay fichero o ninguna migración aún aplicada.</summary>
        public static int ReadVersion(ClientPaths paths)
        {
            try
            {
                string file = FileFor(paths);
                if (!File.Exists(file)) return 0;
                // Only the first line starting with the key and holding a valid integer is used; a
                // line with an invalid value is skipped rather than read as 0.
                foreach (string line in System.IO.File.ReadAllLines(file, System.Text.Encoding.ASCII))
                {
                    string t = line.Trim();
                    if (!t.StartsWith(Key, StringComparison.OrdinalIgnoreCase)) continue;
                    int eq = t.IndexOf('=');
                    int v;
                    if (eq > 0 && int.TryParse(t.Substring(eq + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
                    {
                        return v;
                    }
                }
            }
            catch { /* ausente o ilegible: se trata como "ninguna migración aplicada" */ }
            return 0;
        }

        /// <summary>
        /// ¿Toca el barrido suelto de migración v1? Solo si HAY baseline y el estado local
        /// está en una versión anterior a v1.
        /// </summary>
        public static bool NeedsLooseTranslateRevalidation(ClientPaths paths, bool hasBaseline)
        {
            // On a first run with no baseline, there is nothing written earlier to re-validate, so
            // the sweep is skipped.
            return hasBaseline && ReadVersion(paths) < CurrentVersion;
        }

        /// <summary>Registra la versión actual de migraciones.</summary>
        public static void MarkDone(ClientPaths paths, Core.Diag.Log log = null)
        {
            try
            {
                Directory.CreateDirectory(paths.StateDir);
                // The whole file is rewritten with just the current version, and any other lines
                // in it are lost.
                AtomicFile.WriteAllText(FileFor(paths), Key + "=" + CurrentVersion.ToString(CultureInfo.InvariantCulture) + "\n");
            }
            catch (Exception e) { log?.Warn("no se pudo escribir migrations.txt: " + e.Message); }
        }
    }
}
