using System;

namespace Launcher.Core.Crypto
{
    /// <summary>
    /// Cabecera GFC1 (24 bytes) con la que empieza un bloque cifrado:
    /// [0..4) "GFC1", [4..6) versión (uint16 LE), [6..8) reservado,
    /// [8..16) tamaño de los datos que siguen a la cabecera (int64 LE), [16..24) reservado.
    /// El launcher no tiene la clave: solo reconoce la cabecera, no descifra.
    /// </summary>
    public static class Gfc1
    {
        public static bool HasMagic(byte[] buf, int offset, int count)
        {
            return buf != null && count >= 4 && offset >= 0 && offset + 4 <= buf.Length
                && buf[offset] == 'G' && buf[offset + 1] == 'F' && buf[offset + 2] == 'C' && buf[offset + 3] == '1';
        }

        public static int VersionOf(byte[] buf, int offset)
        {
            return BitConverter.ToUInt16(buf, offset + 4);
        }

        public static long PlainSizeOf(byte[] buf, int offset)
        {
            return BitConverter.ToInt64(buf, offset + 8);
        }
    }
}
