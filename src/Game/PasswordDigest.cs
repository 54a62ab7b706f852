using System;
using System.Security.Cryptography;
using System.Text;

namespace Launcher.Core.Game
{
    /// <summary>
    /// Digest MD5 del password que espera el handshake de login:
    ///   digest = HEX_LOWER( MD5( bytes_del_password ) )   // 32 chars [0-9a-f]
    ///
    /// Los bytes del password salen del code page de conversión (1252 por defecto, 950 para tw).
    /// </summary>
    public static class PasswordDigest
    {
        public const int CodePageLatin = 1252;
        public const int CodePageBig5 = 950;

        /// <summary>Code page de conversión del handshake según idioma; null (o no reconocido) cae a Latin-1252.</summary>
        public static int CodePageFor(string lang)
        {
            // Only "tw", in any case or with surrounding spaces, selects Big5. Null and unknown
            // codes use 1252.
            return string.Equals(LangIni.TryNormalize(lang), "TW", StringComparison.Ordinal)
                ? CodePageBig5 : CodePageLatin;
        }

        public static string Md5Hex(string password)
        {
            // Always 1252, whatever the game language.
            return Md5Hex(password, CodePageLatin);
        }

        public static string Md5Hex(string password, int codePage)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }
            Encoding enc = Encoding.GetEncoding(codePage);
            // Chars with no mapping in the code page are replaced before hashing, so the digest
            // depends on the code page as well as the text.
            byte[] bytes = enc.GetBytes(password);
            using (MD5 md5 = MD5.Create())
            {
                byte[] hash = md5.ComputeHash(bytes);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                foreach (byte b in hash)
                {
                    // "x2" gives two lowercase digits per byte (0x0A becomes "0a"), so the 16-byte
                    // hash always yields 32 chars.
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
