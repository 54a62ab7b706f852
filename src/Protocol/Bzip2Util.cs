/*
 * Wraps SharpZipLib's bzip2 streams to check for the "BZh" header, to inflate a buffer into memory
 * or a stream into a file, and to deflate a buffer in memory. Both decompression helpers go
 * through OpenDecompress, so the decompressor owns and closes its input stream.
 */
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace Launcher.Core.Protocol
{
    /// <summary>
    /// bzip2 (SharpZipLib): detección del magic `BZh`, descompresión y compresión.
    /// </summary>
    public static class Bzip2Util
    {
        public static bool HasBzip2Magic(byte[] data)
        {
            // The length test runs first, so arrays shorter than three bytes return false instead
            // of throwing on the index.
            return data.Length >= 3 && data[0] == 'B' && data[1] == 'Z' && data[2] == 'h';
        }

        /// <summary>Abre el descompresor sobre un stream de bzip2 (fichero descargado).</summary>
        public static Stream OpenDecompress(Stream bz2)
        {
            // With IsStreamOwner true, disposing the returned stream also disposes bz2. Callers
            // hand over ownership of the stream.
            return new BZip2InputStream(bz2) { IsStreamOwner = true };
        }

        public static byte[] Decompress(byte[] bz2)
        {
            using (var input = new MemoryStream(bz2, false))
            using (Stream dec = OpenDecompress(input))
            using (var output = new MemoryStream())
            {
                dec.CopyTo(output);
                return output.ToArray();
            }
        }

        public static void DecompressToFile(Stream bz2, string destinationPath)
        {
            using (Stream dec = OpenDecompress(bz2))
            using (var output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                dec.CopyTo(output);
            }
        }

        /// <summary>
        /// Compresión en memoria con tamaño de bloque 9.
        /// </summary>
        public static byte[] Compress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The inner using block has to end before ToArray, because disposing the
                // compressor flushes the last block and the end marker into output. IsStreamOwner
                // false leaves output open for that read. Level 9 is bzip2's largest block size.
                using (var bz = new BZip2OutputStream(output, 9) { IsStreamOwner = false })
                {
                    bz.Write(data, 0, data.Length);
                }
                return output.ToArray();
            }
        }
    }
}
