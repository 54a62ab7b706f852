using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using Launcher.Core.Game;

namespace Launcher.Core.State
{
    /// <summary>
    /// Preferencias del launcher (JSON, UTF-8). Campos nullable = "sin elección".
    /// </summary>
    public sealed class LauncherPrefs
    {
        public const int DefaultConcurrency = 4;
        public const string FallbackLang = "en";

        /// <summary>Código de idioma del juego o null (sin elección).</summary>
        public string Lang { get; set; }

        /// <summary>Guardar usuario/contraseña para autocompletar.</summary>
        public bool RememberLogin { get; set; }

        /// <summary>Último usuario (solo con rememberLogin).</summary>
        public string LastUser { get; set; }

        /// <summary>Mantener el lanzador abierto al lanzar el juego.</summary>
        public bool KeepOpenAfterLaunch { get; set; }

        /// <summary>Descargas simultáneas elegidas (null = por defecto).</summary>
        public int? Concurrency { get; set; }

        /// <summary>Límite de velocidad de descarga elegido (null/0 = sin límite).</summary>
        public int? LimitKbps { get; set; }

        /// <summary>Idioma del launcher.</summary>
        public string UiLang { get; set; }

        /// <summary>Mostrar el panel de actualizaciones del juego en el lanzador (por defecto sí).</summary>
        public bool ShowNews { get; set; } = true;

        /// <summary>
        /// Canal de actualización elegido, o null/"" para el canal principal.
        /// </summary>
        public string Channel { get; set; }

        /// <summary>Descargas efectivas: el valor elegido acotado a 16, o el por defecto.</summary>
        public int EffectiveConcurrency
        {
            get
            {
                // Example: null, 0 or -3 give 4; 8 stays 8; 40 is capped to 16.
                if (!Concurrency.HasValue || Concurrency.Value <= 0)
                {
                    return DefaultConcurrency;
                }
                return Math.Min(16, Concurrency.Value);
            }
        }

        /// <summary>
        /// Resetea a en un idioma guardado que no es válido.
        /// Devuelve el valor original que no era válido, o null si no hubo nada que migrar.
        /// En memoria sólo: el archivo se reescribe en el siguiente Save().
        /// </summary>
        public string MigrateLang()
        {
            string current = Lang;
            // A null Lang means "no choice" and is left alone. A stored "de" becomes "en", and
            // "de" is returned.
            if (current == null || LangIni.IsValidCode(current))
            {
                return null;
            }
            Lang = FallbackLang;
            return current;
        }

        public static LauncherPrefs Load(string path)
        {
            LauncherPrefs p = new LauncherPrefs();
            try
            {
                if (!File.Exists(path))
                {
                    return p;
                }
                string text = File.ReadAllText(path, Encoding.UTF8);
                // Si la raíz no es un objeto (p.ej. "[]" o un escalar) el cast da null;
                // un JSON inválido lo recoge el catch y quedan las preferencias por defecto.
                Dictionary<string, object> map = new JavaScriptSerializer().DeserializeObject(text)
                    as Dictionary<string, object>;
                if (map == null)
                {
                    return p;
                }
                // Fields read before an exception keep their values, because p is returned after
                // the catch as well.
                p.Lang = GetString(map, "lang");
                p.RememberLogin = GetBool(map, "rememberLogin");
                p.LastUser = GetString(map, "lastUser");
                p.KeepOpenAfterLaunch = GetBool(map, "keepOpenAfterLaunch");
                p.Concurrency = GetInt(map, "concurrency");
                p.LimitKbps = GetInt(map, "limitKbps");
                p.UiLang = GetString(map, "uiLang");
                // A missing key keeps the default true. A key present with null or unreadable
                // content gives false.
                p.ShowNews = !map.ContainsKey("showNews") || GetBool(map, "showNews");
                p.Channel = GetString(map, "channel");
            }
            catch
            {
                // Una preferencia ilegible no puede abortar el arranque: se usan los valores por defecto.
            }
            return p;
        }

        public void Save(string path)
        {
            // Null fields are written as JSON null and read back as null or false by the Get
            // helpers.
            Dictionary<string, object> root = new Dictionary<string, object>
            {
                ["lang"] = Lang,
                ["rememberLogin"] = RememberLogin,
                ["lastUser"] = LastUser,
                ["keepOpenAfterLaunch"] = KeepOpenAfterLaunch,
                ["concurrency"] = Concurrency,
                ["limitKbps"] = LimitKbps,
                ["uiLang"] = UiLang,
                ["showNews"] = ShowNews,
                ["channel"] = Channel
            };

            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            AtomicFile.WriteAllText(path, new JavaScriptSerializer().Serialize(root));
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            object v;
            if (!map.TryGetValue(key, out v) || v == null)
            {
                return null;
            }
            // An empty string loads as null, so "" and an absent key mean the same.
            string s = Convert.ToString(v, CultureInfo.InvariantCulture) ?? string.Empty;
            return s.Length == 0 ? null : s;
        }

        private static bool GetBool(Dictionary<string, object> map, string key)
        {
            object v;
            if (!map.TryGetValue(key, out v) || v == null)
            {
                return false;
            }
            if (v is bool)
            {
                return (bool)v;
            }
            bool parsed;
            // Accepts a JSON bool or a string such as "true" or "True"; anything else is false.
            return bool.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out parsed) && parsed;
        }

        private static int? GetInt(Dictionary<string, object> map, string key)
        {
            object v;
            if (!map.TryGetValue(key, out v) || v == null)
            {
                return null;
            }
            int parsed;
            // A number with a fraction, or one outside Int32 range, fails to parse and loads as
            // null, meaning no choice.
            return int.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? (int?)parsed : null;
        }
    }
}
