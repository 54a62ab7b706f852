using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Launcher.Core.Lang;

namespace Launcher.Core.Game {
    /// <summary>
    /// Cómo debe leerse un valor de la clave: entero o flotante, con su rango y sus valores recomendados.
    /// </summary>
    public sealed class ClientSettingSpec {
        public ClientSettingSpec(string key, ClientSettingKind kind, double min, double max, int[] choices = null) {
            Key = key; Kind = kind; Min = min; Max = max; Choices = choices;
        }
        public string Key { get; }
        public ClientSettingKind Kind { get; }
        public double Min { get; }
        public double Max { get; }
        /// <summary>
        /// Valores recomendados (el dropdown de la UI). null = no hay nada recomendado.
        /// </summary>
        public int[] Choices { get; }
    }

    /// <summary>
    /// Resultado de escribir los gráficos y los controles de audio en <c>client.ini</c>.
    /// </summary>
    public sealed class ClientSettingsWriteResult {
        /// <summary>
        /// Si no cambió nada, el fichero ni se toca.
        /// </summary>
        public bool Saved { get { return Changed.Count > 0; } }
        public List<string> Changed { get; } = new List<string>();
        public List<string> Unchanged { get; } = new List<string>();

        public ClientSettingsWriteResult() { }
    }

    /// <summary>
    /// La sección <c>[Option]</c> de <c>client.ini</c>: los gráficos y los controles de audio del cliente, leídos y
    /// escritos como una sola operación. Solo se escriben las claves de <see cref="Specs"/>, y solo si cambian.
    /// </summary>
    public static class ClientSettings {
        public const string FileName = "client.ini";
        public const string Section  = "Option";

        /// <summary>Resoluciones ofrecidas en la UI.</summary>
        public static readonly string[] Resolutions = {
            "800x600", "1024x768", "1152x864", "1280x720", "1280x768", "1280x800", "1280x960", "1280x1024",
            "1360x768", "1366x768", "1440x900", "1600x900", "1600x1024", "1600x1050", "1680x1050",
            "1920x1080", "1920x1200", "2560x1080", "2560x1440", "3440x1440", "3840x2160"
        };

        /// <summary>
        /// Las claves permitidas, con su tipo, su rango y sus valores recomendados.
        /// </summary>
        public static readonly IReadOnlyList<ClientSettingSpec> Specs = new[] {
            new ClientSettingSpec("FullScreenMode",       ClientSettingKind.Bool, 0, 1),
            new ClientSettingSpec("ScreenWidth",          ClientSettingKind.Int, 640, 7680),
            new ClientSettingSpec("ScreenHeight",         ClientSettingKind.Int, 480, 4320),
            new ClientSettingSpec("ScreenFrequency",      ClientSettingKind.Int, 50, 360, new[] { 60, 75, 120, 144, 165, 240 }),
            new ClientSettingSpec("ViewCharacterRange",   ClientSettingKind.Int, 1,  40),
            new ClientSettingSpec("ViewRange",            ClientSettingKind.Int, 1,  5),
            new ClientSettingSpec("CharacterEffectNum",   ClientSettingKind.Int, 1,  25),
            new ClientSettingSpec("ShadowLevel",          ClientSettingKind.Int, 1,  3, new[] { 1, 2, 3 }),
            new ClientSettingSpec("ShadowType",           ClientSettingKind.Int, 1,  5),
            new ClientSettingSpec("CharacterTexture",     ClientSettingKind.Bool, 0, 1),
            new ClientSettingSpec("SceneTexture",         ClientSettingKind.Bool, 0, 1),
            new ClientSettingSpec("BloomShader",          ClientSettingKind.Int, 0, 3, new[] { 0, 1, 3 }),
            new ClientSettingSpec("FpsLockValue",         ClientSettingKind.Int, 30, 9999, new[] { 30, 60, 120, 144, 240, 9999 }),
            new ClientSettingSpec("PPMonochrome",         ClientSettingKind.Bool, 0, 1),
            new ClientSettingSpec("PPSepia",              ClientSettingKind.Bool, 0, 1),
            new ClientSettingSpec("BGMType",              ClientSettingKind.Int, 0, 2, new[] { 0, 1, 2 }),
            new ClientSettingSpec("BGMValoume",           ClientSettingKind.Float, 0, 1),
            new ClientSettingSpec("SoundValoume",         ClientSettingKind.Float, 0, 1),
            new ClientSettingSpec("SoundMute",            ClientSettingKind.Bool, 0, 1)
        };

        /// <summary>
        /// This must stay declared after Specs: static fields initialise in text order, and
        /// BuildIndex reads Specs.
        /// </summary>
        static readonly Dictionary<string, ClientSettingSpec> ByKey = BuildIndex();

        static Dictionary<string, ClientSettingSpec> BuildIndex() {
            // Lookup ignores case, so "bgmtype" finds "BGMType". A duplicate key in Specs would
            // keep the last entry.
            Dictionary<string, ClientSettingSpec> map = new Dictionary<string, ClientSettingSpec>(StringComparer.OrdinalIgnoreCase);
            foreach (ClientSettingSpec spec in Specs) map[spec.Key] = spec;
            return map;
        }

        /// <summary>La spec de una clave. null si no está en la lista.</summary>
        public static ClientSettingSpec SpecFor(string key) {
            ClientSettingSpec spec;
            return key != null && ByKey.TryGetValue(key, out spec) ? spec : null;
        }

        /// <summary>
        /// Lee los valores de todas las claves. Si el fichero falta (primer arranque), todos son null.
        /// </summary>
        public static Dictionary<string, object> Read(string iniPath, out bool exists) {
            // The result is keyed by the spec spelling, and lookups on it are case-sensitive.
            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
            exists = File.Exists(iniPath);
            IniDocument doc = exists ? IniDocument.Load(iniPath) : new IniDocument();
            foreach (ClientSettingSpec spec in Specs) {
                // Both a missing key and an unreadable value end up null, so callers cannot tell
                // the two apart.
                string raw = exists ? doc.Get(Section, spec.Key) : null;
                values[spec.Key] = raw == null ? null : ParseRaw(spec, raw);
            }
            return values;
        }

        /// <summary>
        /// Normaliza un valor para guardarlo: entero o float. En claves enteras "1600.9" es
        /// rechazado, no truncado a 1600. Fuera del rango, se rechaza.
        /// </summary>
        public static bool TryNormalize(string key, object value, out string normalized, out string error) {
            UiText err;
            bool ok = TryNormalizeText(key, value, out normalized, out err);
            error = err?.Text;
            return ok;
        }

        /// <summary>Igual que <see cref="TryNormalize"/>, pero con el error como texto localizado.</summary>
        public static bool TryNormalizeText(string key, object value, out string normalized, out UiText error) {
            normalized = string.Empty;
            error = null;
            ClientSettingSpec spec = SpecFor(key);
            if (spec == null) { error = Msg.SettingNotAllowed(key); return false; }
            if (value == null) { error = Msg.SettingEmpty(key); return false; }

            // Invariant culture keeps 0.5 as "0.5" rather than "0,5" on comma-decimal systems, so
            // the parse below succeeds.
            string text = Convert.ToString(value, CultureInfo.InvariantCulture)?.Trim() ?? string.Empty;
            // Convert.ToString gives "True" for a bool, so a bool is mapped to 1 or 0 here. The
            // two string checks below do the same for text values, which lets Bool specs with
            // range 0..1 accept them.
            if (value is bool) text = ((bool)value) ? "1" : "0";
            if (string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)) text = "1";
            if (string.Equals(text, "false", StringComparison.OrdinalIgnoreCase)) text = "0";

            double number;
            // "NaN" parses but is not a number: every comparison below would let it through.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) || double.IsNaN(number)) {
                error = Msg.SettingNotNumber(key, text); return false;
            }
            // Integer and Bool keys allow only float noise of 1e-9. "1600.0" and "1.6e3" pass as
            // 1600, while "1600.9" is rejected.
            if (spec.Kind != ClientSettingKind.Float && Math.Abs(number - Math.Round(number)) > 1e-9) {
                error = Msg.SettingNotInteger(key, text); return false;
            }
            // The range is checked on the parsed number, before any rounding. For ShadowLevel, 4
            // is rejected even though Choices are only a suggestion, and 2 is allowed.
            if (number < spec.Min || number > spec.Max) {
                error = Msg.SettingOutOfRange(key, FormatBound(spec, spec.Min), FormatBound(spec, spec.Max), text);
                return false;
            }
            // Floats are written with one decimal, so 1 becomes "1.0". Integers lose their ".0",
            // so 3.0 becomes "3".
            normalized = spec.Kind == ClientSettingKind.Float
                ? number.ToString("0.0", CultureInfo.InvariantCulture)
                : ((long)Math.Round(number)).ToString(CultureInfo.InvariantCulture);
            return true;
        }

        /// <summary>
        /// Escribe las claves dadas. Si alguna no es válida, lanza antes de tocar el fichero;
        /// solo se guarda si algún valor cambió.
        /// </summary>
        public static ClientSettingsWriteResult Write(string iniPath, IDictionary<string, object> values) {
            if (values == null) throw new ArgumentNullException("values");
            // Write never creates client.ini. The client has to have generated it first.
            if (!File.Exists(iniPath)) throw new FileNotFoundException("client.ini no existe (el cliente aún no lo generó)", iniPath);

            List<KeyValuePair<string, string>> normalized = new List<KeyValuePair<string, string>>();
            // Every value is normalised before the file is loaded. One bad key throws
            // ArgumentException, and nothing is written.
            foreach (KeyValuePair<string, object> kv in values) {
                string text; UiText error;
                if (!TryNormalizeText(kv.Key, kv.Value, out text, out error)) throw new ArgumentException(error.Text, kv.Key);
                // The spec spelling is stored, so a key passed as "bgmtype" is written as
                // "BGMType".
                normalized.Add(new KeyValuePair<string, string>(SpecFor(kv.Key).Key, text));
            }

            ClientSettingsWriteResult result = new ClientSettingsWriteResult();
            IniDocument doc = IniDocument.Load(iniPath);
            foreach (KeyValuePair<string, string> item in normalized) {
                // Set reports whether the stored text changed. Only those keys go into Changed.
                if (doc.Set(Section, item.Key, item.Value)) result.Changed.Add(item.Key);
                else result.Unchanged.Add(item.Key);
            }
            // If no value differs, the file keeps its bytes and its timestamp.
            if (result.Saved) doc.Save(iniPath);
            return result;
        }

        /// <summary>Interpreta el valor tal como viene del ini (sin comentario "//"). Ilegible → null.</summary>
        static object ParseRaw(ClientSettingSpec spec, string raw) {
            string text = raw.Trim();
            // A trailing "//" comment is cut off before parsing. For example, "60 // hz" reads as
            // 60.
            int comment = text.IndexOf("//", StringComparison.Ordinal);
            if (comment >= 0) text = text.Substring(0, comment).Trim();
            if (spec.Kind == ClientSettingKind.Float) {
                double d;
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out d) ? (object)d : null;
            }
            long n;
            // Integer keys try long first. "59.6" falls back to the double parse and rounds to 60.
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out n)) return n;
            double asDouble;
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out asDouble)
                ? (object)(long)Math.Round(asDouble) : null;
        }

        static string FormatBound(ClientSettingSpec spec, double v) {
            // Bounds for Integer and Bool keys show as whole numbers, so 9999.0 prints as "9999".
            return spec.Kind == ClientSettingKind.Float
                ? v.ToString("0.0", CultureInfo.InvariantCulture)
                : ((long)v).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Las specs como lista de diccionarios para la UI.</summary>
        public static List<Dictionary<string, object>> SpecsAsJson() {
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            foreach (ClientSettingSpec spec in Specs) {
                list.Add(new Dictionary<string, object> {
                    ["key"] = spec.Key,
                    ["kind"] = spec.Kind.ToString().ToLowerInvariant(),
                    ["min"] = spec.Min,
                    ["max"] = spec.Max,
                    ["choices"] = spec.Choices
                });
            }
            return list;
        }
    }
}
