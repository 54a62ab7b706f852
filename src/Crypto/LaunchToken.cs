using System.Security.Cryptography;
using System.Text;

namespace Launcher.Core.Crypto
{
    /// <summary>
    /// Token de lanzamiento que recibe el juego en TORDARA_LAUNCH_TOKEN: uno nuevo en cada
    /// lanzamiento, 32 bytes aleatorios del generador criptográfico en hexadecimal (64 caracteres).
    /// </summary>
    public static class LaunchToken
    {
        public const int Bytes = 32;

        public static string Make()
        {
            byte[] buf = new byte[Bytes];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(buf);
            var sb = new StringBuilder(Bytes * 2);
            foreach (byte b in buf) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}
