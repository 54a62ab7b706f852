using System;
using System.Collections.Generic;
using System.IO;
using Launcher.Core.State;
using Launcher.Core.Update;

namespace Launcher.Core.Game
{
    /// <summary>
    /// Idioma del cliente: sección [Language] con Lang=XX, y el interruptor del overlay de
    /// traducción en [GFF_Translate] Enable. Se gestiona con el leer-modificar-guardar genérico de
    /// <see cref="IniDocument"/>, que conmuta solo las claves indicadas y deja intactas las demás.
    /// </summary>
    public static class LangIni
    {
        public const string Section = "Language";
        public const string Key = "Lang";

        /// <summary>[GFF_Translate]. Enable lanza o no el overlay (1 = lanzar, 0 = no).</summary>
        public const string TranslateSection = "GFF_Translate";
        public const string TranslateEnableKey = "Enable";

        /// <summary>
        /// Idiomas que el cliente reconoce.
        /// </summary>
        public static readonly string[] Supported = { "en", "es", "fr", "pt", "tw" };

        /// <summary>
        /// Trims and ignores case, so " ES " and "es" are both valid. Null or empty never is.
        /// </summary>
        public static bool IsValidCode(string lang)
        {
            if (string.IsNullOrEmpty(lang))
            {
                return false;
            }
            string c = lang.Trim();
            foreach (string s in Supported)
            {
                if (string.Equals(c, s, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Filtra una lista de candidatos dejando solo códigos reconocidos (sin tocar disco).</summary>
        public static IReadOnlyList<string> FilterSupported(IEnumerable<string> codes)
        {
            // Kept entries retain their original spelling and spacing; only membership is checked.
            List<string> kept = new List<string>();
            if (codes == null)
            {
                return kept;
            }
            foreach (string c in codes)
            {
                if (IsValidCode(c))
                {
                    kept.Add(c);
                }
            }
            return kept;
        }

        /// <summary>Normaliza un código (recortado, en mayúsculas) o lanza si no es válido.</summary>
        public static string Normalize(string lang)
        {
            if (!IsValidCode(lang))
            {
                throw new ArgumentException("código de idioma inválido: " + (lang ?? "(null)"), "lang");
            }
            // Example: " es " becomes "ES". The ini always receives the uppercase form.
            return lang.Trim().ToUpperInvariant();
        }

        public static string TryNormalize(string lang)
        {
            return IsValidCode(lang) ? lang.Trim().ToUpperInvariant() : null;
        }

        /// <summary>"data\\Translate_XX" para el idioma, o "data\\Translate" si no es válido.</summary>
        public static string TranslateDirName(string lang)
        {
            string code = TryNormalize(lang);
            // Example: "es" gives "data\\Translate_ES"; null or "xx" gives "data\\Translate".
            return code != null ? "data\\Translate_" + code : "data\\Translate";
        }

        /// <summary>
        /// Escribe Lang en el ini. Devuelve true si el contenido final cambió (si no, no guarda).
        /// Lanza si el idioma no es válido.
        /// </summary>
        public static bool Write(string iniPath, string lang)
        {
            // Normalize throws before the file is read, so an invalid code leaves the file
            // untouched.
            string target = Normalize(lang);
            IniDocument doc = IniDocument.Load(iniPath);
            // When the value is already present nothing is saved, so the file and its timestamp
            // stay as they were.
            if (!doc.Set(Section, Key, target))
            {
                return false;
            }
            doc.Save(iniPath);
            return true;
        }

        /// <summary>
        /// Escribe <c>Lang</c> y el flag <c>[GFF_Translate] Enable</c> en <b>una</b> operación
        /// leer-modificar-guardar, para que nunca quede en disco una combinación a medio escribir.
        /// <para>
        /// Apagar escribe "0" (no borra la clave). Devuelve true si el contenido final cambió.
        /// Preserva el resto de claves del archivo.
        /// </para>
        /// </summary>
        public static bool WriteClientLanguage(string iniPath, string lang, bool translateEnabled)
        {
            string target = Normalize(lang);
            IniDocument doc = IniDocument.Load(iniPath);
            // Both Set calls run as separate statements. Folding them into one || expression would
            // skip the Enable write whenever Lang changed.
            bool changedLang = doc.Set(Section, Key, target);
            bool changedEnable = doc.Set(TranslateSection, TranslateEnableKey, translateEnabled ? "1" : "0");
            if (!(changedLang || changedEnable))
            {
                return false;
            }
            doc.Save(iniPath);
            return true;
        }

        /// <summary>
        /// Cambia solo <c>[GFF_Translate] Enable</c> sin tocar el idioma.
        /// Devuelve true si el contenido final cambió.
        /// </summary>
        public static bool WriteTranslateEnabled(string iniPath, bool enabled)
        {
            IniDocument doc = IniDocument.Load(iniPath);
            // Creates [GFF_Translate] and its Enable key when either is missing.
            if (!doc.Set(TranslateSection, TranslateEnableKey, enabled ? "1" : "0"))
            {
                return false;
            }
            doc.Save(iniPath);
            return true;
        }

        /// <summary>Lee Lang tolerando comentarios ";"/"#", recortando y pasando a minúsculas. Null si falta o está vacío.</summary>
        public static string Read(string iniPath)
        {
            string value = ReadRaw(iniPath);
            if (value == null)
            {
                return null;
            }
            value = value.Trim();
            // Example: "  es ; note" gives "es". Unlike Write, the result is lowercase.
            int cut = value.IndexOfAny(new char[] { ';', '#' });
            if (cut >= 0)
            {
                value = value.Substring(0, cut).Trim();
            }
            return value.Length == 0 ? null : value.ToLowerInvariant();
        }

        /// <summary>
        /// Valor bruto de Lang tal y como está escrito, o null si el archivo o la clave no
        /// existen. Sin recortar: es la materia prima de los diagnósticos.
        /// </summary>
        public static string ReadRaw(string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                return null;
            }
            // Returns the text exactly as stored, leading spaces and inline comments included.
            return IniDocument.Load(iniPath).Get(Section, Key);
        }

        /// <summary>
        /// Valor bruto de una clave de [GFF_Translate], o null si el archivo o la clave no
        /// existen.
        /// </summary>
        public static string ReadTranslateSetting(string iniPath, string key)
        {
            if (!File.Exists(iniPath))
            {
                return null;
            }
            return IniDocument.Load(iniPath).Get(TranslateSection, key);
        }
    }
}
