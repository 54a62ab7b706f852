using System;
using System.Collections.Generic;
using System.IO;
using Launcher.Core.Diag;
using Launcher.Core.Game;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    /// <summary>Un archivo comprobado por <see cref="IntegrityCheck"/>; Path como "\data\…".</summary>
    public sealed class IntegrityItem
    {
        public IntegrityItem(string path, IntegrityItemStatus status)
        {
            Path = path;
            Status = status;
        }

        public string Path { get; }
        public IntegrityItemStatus Status { get; }
        public override string ToString() { return Status + " " + Path; }
    }

    public sealed class IntegrityResult
    {
        public IntegrityStatus Status { get; set; }
        public string Detail { get; set; } = string.Empty;
        /// <summary>Los archivos que fallan (los que están bien no se listan).</summary>
        public List<IntegrityItem> Items { get; } = new List<IntegrityItem>();
        /// <summary>Claves de los archivos que fallan: las que una reparación fuerza a bajar.</summary>
        public IReadOnlyList<string> FailedKeys { get; set; } = new string[0];
        /// <summary>Falta el T_Item.ini de alguna carpeta data\Translate del idioma.</summary>
        public bool TranslateFailed { get; set; }
        public string TranslateDetail { get; set; }

        public override string ToString()
        {
            return Status + (Detail.Length > 0 ? ": " + Detail : string.Empty);
        }
    }

    /// <summary>
    /// Chequeo rápido al final de cada sesión: el exe del juego, los archivos del manifiesto aplicado
    /// en disco con el tamaño anotado (o dentro del paquete con ese tamaño y crc) y, con Translate
    /// activo, las carpetas data\Translate del idioma y la inglesa con su T_Item.ini.
    /// </summary>
    public static class IntegrityCheck
    {
        public const string TranslateItemFile = "T_Item.ini";

        public static IntegrityResult Run(ClientPaths paths, AppliedManifest applied, string exeName, Log log,
            string lang, bool translateEnabled)
        {
            var r = new IntegrityResult();
            if (applied == null || applied.Count == 0)
            {
                r.Status = IntegrityStatus.Unknown;
                r.Detail = "sin manifiesto aplicado con el que comparar";
                return r;
            }

            var failed = new List<string>();
            string exe = paths.GameExeFile(exeName);
            string exeKey = ManifestEntry.NormalizeKey(Path.GetFileName(exe));
            // Si el exe está en el manifiesto aplicado, lo comprueba el recorrido de abajo.
            if (!applied.TryGet(exeKey, out _) && !File.Exists(exe)) Fail(r, failed, exeKey, Path.GetFileName(exe), IntegrityItemStatus.Missing);

            PkgIndex pkg = null;
            try { if (File.Exists(paths.PkgIndexFile)) pkg = PkgIndex.Load(paths.PkgIndexFile); }
            catch (Exception e) { log?.Warn("integridad: pkg.idx ilegible: " + e.Message); }

            int checkedCount = 0;
            foreach (KeyValuePair<string, ManifestEntry> kv in applied.Snapshot())
            {
                string key = kv.Key;
                if (UpdatePlanner.IsSelfUpdatePath(key) || UpdatePlanner.IsProtectedPath(key)
                    || UpdatePlanner.IsLauncherOwned(key) || UpdatePlanner.IsPlayerState(key)
                    || UpdatePlanner.IsUnsafePath(kv.Value.Path))
                    continue;
                checkedCount++;
                string path = paths.Resolve(kv.Value.Path);
                string shown = kv.Value.Path;
                try
                {
                    var fi = new FileInfo(path);
                    if (fi.Exists)
                    {
                        if (fi.Length != kv.Value.Size) Fail(r, failed, key, shown, IntegrityItemStatus.Mismatch);
                        continue;
                    }
                    if (!UpdatePlanner.IsLooseRequired(key) && pkg != null && pkg.TryGet(key, out PkgEntry pe))
                    {
                        if (!PkgVerifier.MatchesManifest(pe, kv.Value.Size, kv.Value.Crc32)) Fail(r, failed, key, shown, IntegrityItemStatus.Mismatch);
                        continue;
                    }
                    Fail(r, failed, key, shown, IntegrityItemStatus.Missing);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
                {
                    Fail(r, failed, key, shown, IntegrityItemStatus.Unreadable);
                }
            }

            IReadOnlyList<string> missingTranslate = MissingTranslateFolders(paths, lang ?? "en", translateEnabled);
            foreach (string dir in missingTranslate)
                Fail(r, failed, ManifestEntry.NormalizeKey(dir + "\\" + TranslateItemFile), dir + "\\" + TranslateItemFile, IntegrityItemStatus.Missing);
            if (missingTranslate.Count > 0)
            {
                r.TranslateFailed = true;
                r.TranslateDetail = "falta " + string.Join(" y ", missingTranslate) + "\\" + TranslateItemFile;
            }

            r.FailedKeys = failed;
            if (r.Items.Count == 0)
            {
                r.Status = IntegrityStatus.Ok;
                r.Detail = checkedCount + " archivos comprobados";
            }
            else
            {
                r.Status = IntegrityStatus.Failed;
                var shown = new List<string>();
                for (int i = 0; i < r.Items.Count && i < 10; i++) shown.Add(r.Items[i].ToString());
                r.Detail = r.Items.Count + " de " + checkedCount + " archivos fallan: " + string.Join(", ", shown)
                    + (r.Items.Count > 10 ? " …" : string.Empty);
            }
            log?.Info("integridad: " + r);
            return r;
        }

        /// <summary>Anota un fallo; la ruta se muestra como "\data\…".</summary>
        private static void Fail(IntegrityResult r, List<string> failed, string key, string path, IntegrityItemStatus status)
        {
            r.Items.Add(new IntegrityItem("\\" + path.TrimStart('\\', '/').Replace('/', '\\'), status));
            failed.Add(key);
        }

        /// <summary>
        /// Con Translate activo, las carpetas (la del idioma y la inglesa, como las nombra
        /// <see cref="LangIni.TranslateDirName"/>) que no tienen T_Item.ini.
        /// </summary>
        public static IReadOnlyList<string> MissingTranslateFolders(ClientPaths paths, string code, bool translateEnabled)
        {
            var missing = new List<string>();
            if (!translateEnabled) return missing;
            foreach (string dir in new[] { LangIni.TranslateDirName(code), LangIni.TranslateDirName("en") })
            {
                if (missing.Contains(dir) || File.Exists(paths.Resolve(dir + "\\" + TranslateItemFile))) continue;
                missing.Add(dir);
            }
            return missing;
        }

        /// <summary>Cuántos .ini hay en la carpeta; 0 si no existe.</summary>
        public static int CountIni(string dir)
        {
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.ini").Length : 0;
        }
    }
}
