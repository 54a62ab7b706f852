/*
 * Builds the plain-text diagnostics report for the launcher. Collect writes a header, then OS and
 * .NET lines read from the registry by OsDescription and NetFrameworkRelease, then the launcher
 * and configuration values carried in DiagnosticsInfo. It then appends OverlaySection and
 * PkgSection for the game folder, and finally the tail of the launcher Log. Each section builder
 * catches its own exceptions and returns a note instead, so a missing or unreadable file shortens
 * the report rather than aborting it. TailFile and HexOf are helpers for the overlay section, and
 * any null DiagnosticsInfo field prints as a placeholder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Launcher.Core.Config;
using Launcher.Core.Game;
using Launcher.Core.Update;
using Microsoft.Win32;

namespace Launcher.Core.Diag
{
    /// <summary>
    /// Datos para el bundle de diagnóstico del lanzador: entorno, configuración efectiva y
    /// contexto del último fallo. Es el contenido del informe de incidencias.
    /// </summary>
    public sealed class DiagnosticsInfo
    {
        /// <summary>Versión del runtime WebView2, o null si no se pudo leer.</summary>
        public string WebView2Version { get; set; }

        /// <summary>Idioma efectivo normalizado, o null si no hay.</summary>
        public string Lang { get; set; }

        /// <summary>Canal de actualización activo, o null si no hay.</summary>
        public string Channel { get; set; }

        /// <summary>
        /// MirrorUsed and SubPath are printed as given on the Config line of the report, or as "?"
        /// when null.
        /// </summary>
        public string MirrorUsed { get; set; }
        public string SubPath { get; set; }

        /// <summary>De dónde salieron los parámetros.</summary>
        public string ConfigSource { get; set; }
        /// <summary>
        /// When null, Collect falls back to LauncherPaths.GameDir for the Launcher line, the
        /// overlay section and the package section alike.
        /// </summary>
        public string GameDir { get; set; }
        /// <summary>
        /// Takes precedence over the Log's own LastError in Collect; only when both are null does
        /// the report print "(ninguno)".
        /// </summary>
        public string LastError { get; set; }

        /// <summary>Líneas extra libres (progreso de actualización, etc.).</summary>
        public string Extra { get; set; }

        /// <summary>
        /// Nombre del ini que lleva el idioma del overlay. null → GFFeatures.ini.
        /// </summary>
        public string LangIniName { get; set; }
    }

    /// <summary>
    /// Stateless report builders: each method here only reads files and registry keys and returns
    /// text, writing nothing.
    /// </summary>
    public static class Diagnostics
    {
        /// <summary>
        /// Number of launcher log lines requested from Log.Tail at the end of the report; the
        /// client overlay logs use ClientLogTailLines instead.
        /// </summary>
        public const int TailLines = 50;

        /// <summary>Interruptor manual del overlay: su presencia apaga el módulo.</summary>
        public const string TranslateOffMarker = "GFF_off_translate.txt";

        /// <summary>Cola de cada log del overlay (GFFeatures.log y GFTranslate.log) en el informe.</summary>
        public const int ClientLogTailLines = 12;

        /// <summary>
        /// Assembles the full report. A null log is accepted: the last-error line then relies on
        /// info alone and the tail section prints "(sin log)". The game directory, info.GameDir or
        /// LauncherPaths.GameDir, is resolved the same way each time, so the Launcher line and both
        /// sections describe one folder.
        /// </summary>
        public static string Collect(Log log, DiagnosticsInfo info)
        {
            // A null info is replaced by an empty one, so every field below falls to its
            // placeholder.
            info = info ?? new DiagnosticsInfo();
            StringBuilder sb = new StringBuilder();
            // The timestamp uses local time with the invariant culture, so its format does not
            // change with the user's regional settings.
            sb.Append("=== ").Append("GF Exile Launcher").Append(' ').Append(ConfigLoadResult.LauncherVersion)
              .Append(" — diagnóstico ")
              .Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))
              .AppendLine(" ===");
            sb.Append("SO: ").Append(OsDescription())
              .Append(" | proceso ").Append(Environment.Is64BitProcess ? "x64" : "x86")
              .Append(" | SO x64=").Append(Environment.Is64BitOperatingSystem).AppendLine();
            // Shows the CLR version, the registry release key (or "?" when NetFrameworkRelease
            // returns null) and the runtime description.
            sb.Append(".NET: CLR ").Append(Environment.Version)
              .Append(" | Framework release ").Append(NetFrameworkRelease() ?? "?")
              .Append(" | ").Append(RuntimeInformation.FrameworkDescription).AppendLine();
            sb.Append("Launcher: ").Append(ConfigLoadResult.LauncherVersion)
              .Append(" | dir=").Append(info.GameDir ?? LauncherPaths.GameDir).AppendLine();
            sb.Append("WebView2: ").Append(info.WebView2Version ?? "n/a").AppendLine();
            sb.Append("Config: ").Append(info.ConfigSource ?? "?")
              .Append(" | idioma=").Append(info.Lang ?? "?")
              .Append(" | canal=").Append(info.Channel ?? "?")
              .Append(" | mirror=").Append(info.MirrorUsed ?? "?")
              .Append(" | subPath=").Append(info.SubPath ?? "?").AppendLine();
            // Chained fallback: info.LastError, then log?.LastError (null when log is null), then
            // "(ninguno)".
            sb.Append("Último error: ").Append(info.LastError ?? log?.LastError ?? "(ninguno)").AppendLine();
            // Extra is appended as one block only when non-empty; multi-line text is kept as it
            // is.
            if (!string.IsNullOrEmpty(info.Extra))
            {
                sb.Append(info.Extra).AppendLine();
            }
            // The overlay ini defaults to GFFeatures.ini when LangIniName is null; OverlaySection
            // also applies that default to blank names.
            sb.Append(OverlaySection(info.GameDir ?? LauncherPaths.GameDir, info.LangIniName ?? "GFFeatures.ini",
                info.Lang));
            sb.Append(PkgSection(info.GameDir ?? LauncherPaths.GameDir));
            // The header always states TailLines, even when fewer lines follow.
            sb.AppendLine("--- últimas " + TailLines + " líneas del log ---");
            if (log != null)
            {
                // Log.Tail may return fewer than TailLines lines, for example after a short
                // session.
                foreach (string line in log.Tail(TailLines))
                {
                    sb.AppendLine(line);
                }
            }
            else
            {
                sb.AppendLine("(sin log)");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Foto del layout de paquetes. pkg.idx mapea ficheros lógicos a paquetes pkgNNN.pkg.
        /// Imprime total de entradas, las inválidas, cuántos paquetes se referencian y están
        /// presentes, y la lista de pkg referenciados que faltan en disco.
        /// </summary>
        public static string PkgSection(string gameDir)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                string idxPath = Path.Combine(gameDir, "pkg.idx");
                // Without pkg.idx the client is reported as loose files and no package check runs.
                if (!File.Exists(idxPath))
                {
                    sb.AppendLine("Paquete: sin pkg.idx (cliente con todo suelto)");
                    return sb.ToString();
                }
                // Any exception from loading or parsing the index falls through to the catch below
                // and becomes a single line.
                Launcher.Core.Pkg.PkgIndex idx = Launcher.Core.Pkg.PkgIndex.Load(idxPath);
                // A set of package numbers, so a package shared by many entries is checked on disk
                // only once.
                HashSet<int> referenced = new HashSet<int>();
                foreach (KeyValuePair<string, Launcher.Core.Pkg.PkgEntry> e in idx.Entries)
                {
                    referenced.Add(e.Value.PkgNumber);
                }
                int present = 0;
                List<int> missing = new List<int>();
                foreach (int n in referenced)
                {
                    // D3 pads to at least three digits: 7 gives pkg007.pkg and 42 gives
                    // pkg042.pkg, while 1234 stays pkg1234.pkg.
                    string pkgPath = Path.Combine(gameDir, "pkg" + n.ToString("D3") + ".pkg");
                    if (File.Exists(pkgPath))
                    {
                        present++;
                    }
                    else
                    {
                        missing.Add(n);
                    }
                }
                // Sorted so the missing list reads in ascending order, since HashSet iteration
                // order is not defined.
                missing.Sort();
                sb.Append("Paquete: pkg.idx ").Append(idx.Count).Append(" entradas");
                // SkippedInvalid counts index entries that Load skipped; they are reported beside
                // Count as entries with idx=-1.
                if (idx.SkippedInvalid > 0)
                {
                    sb.Append(" (+").Append(idx.SkippedInvalid).Append(" con idx=-1)");
                }
                sb.Append(" | ").Append(referenced.Count).Append(" pkgNNN referenciados, ")
                  .Append(present).Append(" presentes");
                if (missing.Count > 0)
                {
                    sb.Append(" | AUSENTES:");
                    // Only the first ten missing packages are named. With more, the total follows:
                    // 14 missing prints ten names, then "…(14)".
                    for (int i = 0; i < missing.Count && i < 10; i++)
                    {
                        sb.Append(" pkg").Append(missing[i].ToString("D3")).Append(".pkg");
                    }
                    if (missing.Count > 10)
                    {
                        sb.Append(" …(").Append(missing.Count).Append(")");
                    }
                }
                sb.AppendLine();
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, not its type or stack.
                sb.Append("Paquete: no se pudo leer pkg.idx (").Append(ex.Message).AppendLine(")");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Estado del overlay y de sus logs: el Lang crudo del ini, las claves de [GFF_Translate],
        /// el interruptor manual, las carpetas de traducción y la cola de GFFeatures.log y
        /// GFTranslate.log.
        /// </summary>
        public static string OverlaySection(string gameDir, string langIniName, string lang)
        {
            StringBuilder sb = new StringBuilder();
            try
            {
                // A blank langIniName falls back to GFFeatures.ini; otherwise the name is trimmed
                // and joined to gameDir.
                string iniPath = Path.Combine(gameDir,
                    string.IsNullOrWhiteSpace(langIniName) ? "GFFeatures.ini" : langIniName.Trim());
                bool hasIni = File.Exists(iniPath);
                // ReadRaw does not trim, so quotes, spaces or a BOM stay in langRaw and become
                // visible in the hex dump.
                string langRaw = hasIni ? LangIni.ReadRaw(iniPath) : null;
                // With no ini the line still prints, marked NO EXISTE, and Lang shows as
                // (ausente).
                sb.Append("Overlay: ").Append(Path.GetFileName(iniPath)).Append(hasIni ? string.Empty : " (NO EXISTE)")
                  .Append(" | Lang= crudo=").Append(langRaw == null ? "(ausente)" : "\"" + langRaw + "\" [" + HexOf(langRaw) + "]")
                  .AppendLine();
                // Claves relevantes de [GFF_Translate] en UNA línea.
                if (hasIni)
                {
                    // Each key is read with its own ReadTranslateSetting call; a missing key or
                    // section prints "-".
                    List<string> get = new List<string>();
                    foreach (string k in new string[] { "Enable", "Worker", "HookLoadDB", "HookOpen", "LogAV" })
                    {
                        get.Add(k + "=" + (LangIni.ReadTranslateSetting(iniPath, k) ?? "-"));
                    }
                    sb.Append("  [GFF_Translate] ").Append(string.Join(" ", get)).AppendLine();
                }
                // The marker file is only tested for existence; its content is not read.
                string off = Path.Combine(gameDir, TranslateOffMarker);
                sb.Append("  ").Append(TranslateOffMarker).Append('=').Append(File.Exists(off) ? "PRESENTE (overlay apagado a mano)" : "ausente")
                  .AppendLine();
                // Candidates are the effective language (or the raw ini value when lang is null),
                // then "en", so the English folder is listed even when another language is active.
                List<string> seen = new List<string> { lang ?? langRaw, "en" };
                // Deduplicates by folder name ignoring case. With lang "en", both candidates map
                // to data\Translate_EN and only one line is printed.
                HashSet<string> dirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string candidate in seen)
                {
                    // Invalid or null candidates map to data\Translate. For example, a raw value
                    // wrapped in quotes fails validation and yields data\Translate, while "es"
                    // yields data\Translate_ES.
                    string dirName = LangIni.TranslateDirName(candidate);
                    if (!dirs.Add(dirName))
                    {
                        continue;
                    }
                    string dirPath = Path.Combine(gameDir, dirName);
                    bool hasDir = Directory.Exists(dirPath);
                    // CountIni is called even when the folder is absent; only the item file check
                    // is gated on hasDir.
                    int iniCount = IntegrityCheck.CountIni(dirPath);
                    bool hasItem = hasDir && File.Exists(Path.Combine(dirPath, IntegrityCheck.TranslateItemFile));
                    sb.Append("  ").Append(dirName).Append(": ").Append(hasDir ? "existe" : "NO EXISTE")
                      .Append(", ").Append(iniCount).Append(" .ini (se esperan ").Append(38).Append("), ")
                      .Append(IntegrityCheck.TranslateItemFile).Append(hasItem ? " OK" : " AUSENTE").AppendLine();
                }
                foreach (string logName in new string[] { "GFFeatures.log", "GFTranslate.log" })
                {
                    // TailFile returns null for a missing or unreadable log, and both cases are
                    // reported as (no existe).
                    List<string> tail = TailFile(Path.Combine(gameDir, logName), ClientLogTailLines);
                    if (tail == null)
                    {
                        sb.Append("  ").Append(logName).AppendLine(": (no existe)");
                        continue;
                    }
                    // The header shows the number of lines actually returned, which can be below
                    // ClientLogTailLines.
                    sb.Append("  --- ").Append(logName).Append(" (últimas ").Append(tail.Count).AppendLine(") ---");
                    foreach (string line in tail)
                    {
                        sb.Append("    ").AppendLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                // Lines appended before the failure stay in the builder, and this error line
                // follows them.
                sb.Append("Overlay: no se pudo inspeccionar (").Append(ex.Message).AppendLine(")");
            }
            return sb.ToString();
        }

        /// <summary>Códigos de carácter en hex separados por espacio. Para ver un BOM o comillas en el Lang del informe.</summary>
        public static string HexOf(string s)
        {
            // Each UTF-16 code unit prints as uppercase hex with at least two digits, separated by
            // spaces: "es" gives "65 73", and U+FEFF gives "FEFF". An empty string gives an empty
            // result. The caller only passes non-null values.
            StringBuilder sb = new StringBuilder();
            foreach (char c in s)
            {
                if (sb.Length > 0)
                {
                    sb.Append(' ');
                }
                sb.Append(((int)c).ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Últimas <paramref name="count"/> líneas de un fichero de texto del juego, para el informe.
        /// Lee a latin-1 solo el final del archivo (16 KiB), sin bloquear a otros escritores.
        /// Null si no existe o no se puede leer.
        /// </summary>
        public static List<string> TailFile(string path, int count)
        {
            // Any exception, including access or decoding errors, is turned into null.
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }
                List<string> lines = new List<string>();
                // FileShare.ReadWrite lets another process keep writing the log while it is read
                // here.
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // When the file is larger than 16 KiB, only its last 16 KiB are read; smaller
                    // files are read from the start.
                    if (fs.Length > 16 * 1024)
                    {
                        fs.Seek(-(16 * 1024), SeekOrigin.End);
                    }
                    // Code page 28591 maps each byte to exactly one char, so any byte sequence
                    // decodes without failure.
                    using (StreamReader reader = new StreamReader(fs, Encoding.GetEncoding(28591)))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            lines.Add(line);
                            // Trims in batches to bound memory without shifting the list on every
                            // line. With count 12, once the list passes 48 lines it is cut to the
                            // last 24.
                            if (lines.Count > count * 4)
                            {
                                lines.RemoveRange(0, lines.Count - count * 2);
                            }
                        }
                    }
                }
                // The final trim keeps exactly the last count lines, or all of them when fewer
                // were read.
                if (lines.Count > count)
                {
                    lines.RemoveRange(0, lines.Count - count);
                }
                return lines;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// "Producto Versión (build N.UBR)" vía registro — Environment.OSVersion.ToString() no es
        /// fiable en Windows 10/11. Fallback al VersionString de .NET.
        /// </summary>
        public static string OsDescription()
        {
            try
            {
                // Reads the HKLM CurrentVersion key. A missing key or any exception falls back to
                // Environment.OSVersion.VersionString below.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    if (key != null)
                    {
                        // Values are used only when stored as strings. DisplayVersion is
                        // preferred, then ReleaseId; if neither exists, nothing is appended.
                        string product = key.GetValue("ProductName") as string ?? "Windows";
                        string display = key.GetValue("DisplayVersion") as string
                                         ?? key.GetValue("ReleaseId") as string ?? string.Empty;
                        string build = key.GetValue("CurrentBuild") as string ?? string.Empty;
                        // UBR is appended after a dot whatever its stored type: CurrentBuild
                        // "22000" with UBR 5 gives "(build 22000.5)".
                        object ubr = key.GetValue("UBR");
                        string got = build + (ubr != null ? "." + ubr : string.Empty);
                        return product + (display.Length > 0 ? " " + display : string.Empty)
                               + " (build " + got + ")";
                    }
                }
            }
            catch
            {
                // descripción best-effort
            }
            return Environment.OSVersion.VersionString;
        }

        /// <summary>Release de .NET Framework (4.x) del registro, con el equivalente de versión; null si no se puede leer.</summary>
        public static string NetFrameworkRelease()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    // A missing key or value yields null. A value that cannot convert to int
                    // throws and also yields null through the catch.
                    object raw = key == null ? null : key.GetValue("Release");
                    if (raw == null)
                    {
                        return null;
                    }
                    int release = Convert.ToInt32(raw, CultureInfo.InvariantCulture);
                    // Thresholds are checked from the highest down and the first match wins:
                    // 528040 reads as "4.8", 461900 as "4.7.2", and anything below 394802 as
                    // "<4.6.2".
                    string name = release >= 533320 ? "4.8.1"
                        : release >= 528040 ? "4.8"
                        : release >= 461808 ? "4.7.2"
                        : release >= 461308 ? "4.7.1"
                        : release >= 460798 ? "4.7"
                        : release >= 394802 ? "4.6.2"
                        : "<4.6.2";
                    // The raw number is kept beside the name, for example "528040 (4.8)".
                    return release + " (" + name + ")";
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
