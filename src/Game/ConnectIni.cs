using System;
using System.Globalization;
using System.IO;
using System.Text;
using Launcher.Core.State;

namespace Launcher.Core.Game {
    public static class ConnectIni {
        public const string FileName = "connect.ini";

        /// <summary>
        /// Contenido del ini: una sola línea <c>Server=host,puerto</c>.
        /// </summary>
        public static string Build(string server) {
            // A single LF-terminated line. Write compares the file against exactly these ASCII
            // bytes.
            return "Server=" + server.Trim() + "\n";
        }

        /// <summary>
        /// Acepta "host,puerto": sin espacios, comillas ni saltos de línea, con un puerto entre 1 y 65535.
        /// </summary>
        public static bool IsValidServer(string server, out string error) {
            error = null;
            if (string.IsNullOrWhiteSpace(server)) { error = "servidor vacío"; return false; }
            string value = server.Trim();
            // Spaces, tabs, quotes and line breaks are rejected so the value cannot break the
            // single Server= line or add another line.
            if (value.IndexOfAny(new[] { '\r', '\n', ' ', '\t', '"', '\'' }) >= 0) {
                error = "servidor con espacios o caracteres inválidos"; return false;
            }
            // The port is whatever follows the last comma. "a,b,6543" gives host "a,b" and port
            // 6543.
            int comma = value.LastIndexOf(',');
            if (comma <= 0 || comma == value.Length - 1) { error = "formato esperado host,puerto (p. ej. juego.example,6543)"; return false; }
            string host = value.Substring(0, comma);
            string portText = value.Substring(comma + 1);
            int port;
            // NumberStyles.None rejects signs and spaces, so "+80" and " 80" fail. 0 and 65536
            // fail the range check.
            if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out port) || port < 1 || port > 65535) {
                error = "puerto inválido: " + portText; return false;
            }
            // Only the length is checked. Any characters that survived the check above are
            // accepted in the host.
            if (host.Length == 0 || host.Length > 253) { error = "host inválido"; return false; }
            return true;
        }

        /// <summary>
        /// Escribe <c>connect.ini</c> en <paramref name="gameDir"/>. Devuelve false si el fichero ya
        /// tenía exactamente ese contenido.
        /// </summary>
        public static bool Write(string gameDir, string server) {
            string error;
            if (!IsValidServer(server, out error)) throw new ArgumentException("connect.ini: " + error, "server");

            string target = Path.Combine(gameDir, FileName);
            string wanted = Build(server);
            if (File.Exists(target)) {
                try {
                    byte[] wantedBytes = Encoding.ASCII.GetBytes(wanted);
                    // A file that ends in "\r\n" differs from the wanted bytes and is rewritten,
                    // and the method returns true.
                    if (BytesEqual(File.ReadAllBytes(target), wantedBytes)) return false;
                } catch (IOException) {
                    // se reescribe abajo con AtomicFile
                }
            }
            Directory.CreateDirectory(gameDir);
            AtomicFile.WriteAllText(target, wanted);
            return true;
        }

        /// <summary>
        /// Lee "Server=" del ini. Devuelve null si no existe o no se pudo leer.
        /// </summary>
        public static string ReadServer(string gameDir) {
            string path = Path.Combine(gameDir, FileName);
            if (!File.Exists(path)) return null;
            try {
                // The first line starting with "Server=" in any case wins. Later lines are
                // ignored.
                foreach (string line in File.ReadAllLines(path)) {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("Server=", StringComparison.OrdinalIgnoreCase)) {
                        return trimmed.Substring("Server=".Length).Trim();
                    }
                }
            } catch (IOException) {
                // se devuelve null más abajo
            }
            return null;
        }

        static bool BytesEqual(byte[] a, byte[] b) {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
