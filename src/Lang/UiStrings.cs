using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace Launcher.Core.Lang
{
    /// <summary>
    /// Las cadenas de la UI en un idioma. Las tablas van dentro del exe (strings.&lt;lang&gt;.txt,
    /// una línea "clave = texto" por cadena, con {0}… para los valores).
    /// </summary>
    public sealed class UiStrings
    {
        /// <summary>Idiomas de la UI que tienen tabla.</summary>
        public static readonly string[] Supported = { "en", "es" };

        private readonly Dictionary<string, string> _table;

        internal UiStrings(string lang, Dictionary<string, string> table)
        {
            Lang = lang;
            _table = table;
        }

        public string Lang { get; }

        public int Count { get { return _table.Count; } }

        /// <summary>La tabla entera (la página de MainForm la recibe por el puente).</summary>
        public IReadOnlyDictionary<string, string> Table { get { return _table; } }

        public bool Has(string key)
        {
            return key != null && _table.ContainsKey(key);
        }

        /// <summary>La cadena de la clave; la propia clave si la tabla no la tiene.</summary>
        public string T(string key)
        {
            string s;
            return key != null && _table.TryGetValue(key, out s) ? s : key ?? string.Empty;
        }

        public string F(string key, params object[] args)
        {
            return Format(T(key), args);
        }

        /// <summary>El texto en este idioma: la cadena de su clave con sus valores, o su texto plano.</summary>
        public string Tx(UiText text)
        {
            if (text == null) return string.Empty;
            if (text.Key != null && Has(text.Key))
            {
                string s = Format(T(text.Key), text.Args);
                if (s != null) return s;
            }
            return text.Text;
        }

        /// <summary>null si la cadena pide más valores de los que hay (p. ej. una cadena de launcher/ui mal escrita).</summary>
        private static string Format(string template, object[] args)
        {
            if (args == null || args.Length == 0) return template;
            try { return string.Format(CultureInfo.InvariantCulture, template, args); }
            catch (FormatException) { return null; }
        }

        public static bool IsSupported(string code)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            foreach (string s in Supported)
            {
                if (string.Equals(s, code.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>La preferencia si tiene tabla; si no, el idioma de la cultura si la tiene; si no, inglés.</summary>
        public static string Resolve(string preference, CultureInfo culture)
        {
            if (IsSupported(preference)) return preference.Trim().ToLowerInvariant();
            string fromCulture = culture?.TwoLetterISOLanguageName;
            if (IsSupported(fromCulture)) return fromCulture.ToLowerInvariant();
            return "en";
        }
    }

    /// <summary>Carga las tablas de la UI.</summary>
    public static class UiLanguage
    {
        public const string FilePrefix = "strings.";
        public const string FileSuffix = ".txt";

        /// <summary>
        /// La tabla de <paramref name="lang"/> (las claves que le falten, en inglés) con las cadenas de
        /// <paramref name="overrideDir"/>/strings.&lt;lang&gt;.txt encima, si se pasa.
        /// </summary>
        public static UiStrings Load(string lang, string overrideDir)
        {
            string code = UiStrings.IsSupported(lang) ? lang.Trim().ToLowerInvariant() : "en";
            var table = new Dictionary<string, string>(StringComparer.Ordinal);
            ReadInto(table, Embedded("en"));
            if (code != "en") ReadInto(table, Embedded(code));
            if (overrideDir != null)
            {
                string file = Path.Combine(overrideDir, FilePrefix + code + FileSuffix);
                if (File.Exists(file)) ReadInto(table, new StreamReader(file, Encoding.UTF8, true));
            }
            return new UiStrings(code, table);
        }

        private static TextReader Embedded(string code)
        {
            Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("Launcher.Lang." + FilePrefix + code + FileSuffix);
            return s == null ? null : new StreamReader(s, Encoding.UTF8, true);
        }

        private static void ReadInto(Dictionary<string, string> table, TextReader reader)
        {
            if (reader == null) return;
            using (reader)
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string t = line.Trim();
                    if (t.Length == 0 || t[0] == '#') continue;
                    int eq = t.IndexOf('=');
                    if (eq <= 0) continue;
                    table[t.Substring(0, eq).Trim()] = t.Substring(eq + 1).Trim();
                }
            }
        }
    }
}
