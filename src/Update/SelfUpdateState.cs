using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    /// <summary>
    /// Estado de la auto-actualización controlada: registro de intentos por <em>target</em> y
    /// decisión de exhausto.
    ///
    /// <para>Un intento por <b>target</b> (el CRC del <c>.exe</c> previsto), no uno global:
    /// un target nuevo es una actualización nueva y no arrastra los intentos del anterior.</para>
    /// </summary>
    public sealed class SelfUpdateState
    {
        /// <summary>El límite de intentos por defecto.</summary>
        public const int DefaultMaxAttempts = 2;

        /// <summary>CRC del <c>.exe</c> previsto. La identidad del intento.</summary>
        public uint TargetCrc { get; set; }
        /// <summary>Intentos ya gastados contra ese target.</summary>
        public int Attempts { get; set; }
        /// <summary>Último intento, fecha y hora en <c>UTC</c>.</summary>
        public string LastAttemptUtc { get; set; }
        /// <summary>Resultado del último intento.</summary>
        public string LastResult { get; set; }
        /// <summary>Versión del paquete en el último intento.</summary>
        public string LastVersion { get; set; }

        /// <summary>Carga el registro. Si no hay o está roto, devuelve un estado vacío.</summary>
        public static SelfUpdateState Load(string path)
        {
            SelfUpdateState state = new SelfUpdateState();
            try
            {
                if (!File.Exists(path)) return state;
                Dictionary<string, object> map =
                    new JavaScriptSerializer().DeserializeObject(File.ReadAllText(path, Encoding.UTF8))
                        as Dictionary<string, object>;
                if (map == null) return state;
                object value;
                uint parsedCrc;
                // JavaScriptSerializer may return a number as int, long or decimal. Converting to
                // an invariant string and reparsing accepts any of them. A value that does not
                // parse leaves the field at its default.
                if (map.TryGetValue("targetCrc", out value) && value != null
                    && uint.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedCrc))
                    state.TargetCrc = parsedCrc;
                object attemptsValue;
                int parsedAttempts;
                if (map.TryGetValue("attempts", out attemptsValue) && attemptsValue != null
                    && int.TryParse(Convert.ToString(attemptsValue, CultureInfo.InvariantCulture),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedAttempts))
                    state.Attempts = parsedAttempts;
                object lastAttempt;
                if (map.TryGetValue("lastAttemptUtc", out lastAttempt) && lastAttempt != null)
                    state.LastAttemptUtc = Convert.ToString(lastAttempt, CultureInfo.InvariantCulture);
                object result;
                if (map.TryGetValue("lastResult", out result) && result != null)
                    state.LastResult = Convert.ToString(result, CultureInfo.InvariantCulture);
                object version;
                if (map.TryGetValue("lastVersion", out version) && version != null)
                    state.LastVersion = Convert.ToString(version, CultureInfo.InvariantCulture);
            }
            catch { }
            return state;
        }

        /// <summary>Guarda el registro atómicamente.</summary>
        public void Save(string path)
        {
            Dictionary<string, object> map = new Dictionary<string, object>();
            // TargetCrc is saved as a JSON number, and Load reads it back through the string
            // conversion.
            map["targetCrc"] = TargetCrc;
            map["attempts"] = Attempts;
            map["lastAttemptUtc"] = LastAttemptUtc;
            map["lastResult"] = LastResult;
            map["lastVersion"] = LastVersion;
            // Writes through AtomicFile so a crash during the write does not leave a half-written
            // file.
            AtomicFile.WriteAllText(path, new JavaScriptSerializer().Serialize(map));
        }

        /// <summary>Borra el registro.</summary>
        public static void Clear(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }

        /// <summary>
        /// ¿Agotado? Por <b>target</b>: el mismo CRC contra el mismo
        /// <paramref name="maxAttempts"/> es bloqueo. Un target nuevo, no.
        /// </summary>
        public bool IsBlocked(uint targetCrc, int maxAttempts)
        {
            // Blocked only when the saved target is the same CRC. A new CRC is never blocked,
            // whatever the count. With maxAttempts 2, the third attempt against the same CRC is
            // refused.
            return TargetCrc == targetCrc && Attempts >= maxAttempts;
        }

        /// <summary>Anota un intento (si es de un target nuevo, el contador empieza desde cero) y devuelve el contador ya incrementado.</summary>
        public int NoteAttempt(uint targetCrc, string version)
        {
            // Changing target resets the counter, so the first attempt against a new CRC returns
            // 1.
            if (TargetCrc != targetCrc)
            {
                TargetCrc = targetCrc;
                Attempts = 0;
            }
            Attempts++;
            LastAttemptUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            LastVersion = version;
            // The result is set to "started" until the caller records the outcome. It is stored
            // only when Save is called.
            LastResult = "started";
            return Attempts;
        }
    }

    /// <summary>Resultado de comprobar los datos de versión del ejecutable remoto.</summary>
    public sealed class ExeValidation
    {
        /// <summary>Pasa la comprobación.</summary>
        public bool Ok { get; set; }
        /// <summary>Motivo del rechazo, si lo hay.</summary>
        public string Reason { get; set; }
        /// <summary>Lo que declara el <c>InternalName</c>.</summary>
        public string InternalName { get; set; }
        /// <summary>Versión declarada.</summary>
        public string FileVersion { get; set; }
        /// <summary>Producto declarado.</summary>
        public string ProductName { get; set; }

        /// <summary>Es nuestro <c>GF Exile Launcher.exe</c> (lleva el producto esperado).</summary>
        public bool IsOurs => string.Equals(ProductName, "GF Exile Launcher", StringComparison.Ordinal);

        /// <inheritdoc />
        public override string ToString()
        { return (Ok ? "OK" : "RECHAZADO: " + Reason) + " InternalName=" + (InternalName ?? "-") + " FileVersion=" + (FileVersion ?? "-") + " ProductName=" + (ProductName ?? "-") + (Ok && !IsOurs ? " (AJENO: relanzar solo con args del nativo)" : string.Empty); }
    }

}
