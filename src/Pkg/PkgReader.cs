/*
 * Checks one package entry by reading its byte range from a numbered container in the game folder
 * and comparing it with the entry's recorded sizes and CRC-32. Verify bounds-checks and fully
 * reads the block, rejects GFC1-marked blocks, and inflates only when the stored length differs
 * from the recorded uncompressed size. It then compares the length and the CRC. Read and inflate
 * failures come back as a PkgVerdict with a status and detail text rather than as exceptions.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using Launcher.Core.Crypto;
using Launcher.Core.Protocol;

namespace Launcher.Core.Pkg
{
    public enum PkgStatus
    {
        Ok,
        PkgFileMissing,
        OutOfRange,
        ReadError,
        EncryptedNoKey,
        InflateError,
        SizeMismatch,
        CrcMismatch
    }

    public sealed class PkgVerdict
    {
        public PkgVerdict(PkgStatus status, string detail = null)
        {
            Status = status;
            Detail = detail;
        }

        public bool Ok { get { return Status == PkgStatus.Ok; } }
        public PkgStatus Status { get; }
        public string Detail { get; }
    }

    /// <summary>
    /// Lee los bloques del paquete por rango y los comprueba contra su registro: un bloque más corto
    /// (o más largo) que el archivo se infla (deflate), uno igual de largo es el archivo tal cual.
    /// </summary>
    public sealed class PkgReader
    {
        private readonly string _gameDir;

        public PkgReader(string gameDir)
        {
            _gameDir = gameDir;
        }

        private string ContainerPath(int number)
        {
            // The number is zero-padded to at least three digits, so 7 gives pkg007.pkg and 1234
            // gives pkg1234.pkg.
            return Path.Combine(_gameDir, "pkg" + number.ToString("D3", CultureInfo.InvariantCulture) + ".pkg");
        }

        public PkgVerdict Verify(PkgEntry entry)
        {
            string container = ContainerPath(entry.PkgNumber);
            if (!File.Exists(container)) return new PkgVerdict(PkgStatus.PkgFileMissing, Path.GetFileName(container) + " no existe");
            byte[] block;
            try
            {
                using (var fs = new FileStream(container, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Adding as long keeps the end from overflowing. An offset of 100 with size 50
                    // in a 120-byte file ends at 150 and is OutOfRange.
                    if (entry.Offset < 0 || entry.CompSize < 0 || (long)entry.Offset + entry.CompSize > fs.Length)
                        return new PkgVerdict(PkgStatus.OutOfRange, "offset=" + entry.Offset + " tam=" + entry.CompSize + " y " + Path.GetFileName(container) + " mide " + fs.Length);
                    block = new byte[entry.CompSize];
                    fs.Seek(entry.Offset, SeekOrigin.Begin);
                    int got = 0;
                    // Read can return fewer bytes than asked, so this loops until the block is
                    // full. A zero return means the file ended early.
                    while (got < block.Length)
                    {
                        int n = fs.Read(block, got, block.Length - got);
                        if (n <= 0) return new PkgVerdict(PkgStatus.ReadError, "lectura corta en " + Path.GetFileName(container));
                        got += n;
                    }
                }
            }
            catch (IOException e) { return new PkgVerdict(PkgStatus.ReadError, e.Message); }
            catch (UnauthorizedAccessException e) { return new PkgVerdict(PkgStatus.ReadError, e.Message); }

            // A GFC1 block can't be checked without a key, so it is reported before any inflate is
            // tried.
            if (Gfc1.HasMagic(block, 0, block.Length)) return new PkgVerdict(PkgStatus.EncryptedNoKey, "bloque GFC1");

            byte[] plain = block;
            // Equal lengths mean the block is stored as is, so 4096 stored bytes for a 4096-byte
            // file skip Inflate.
            if (block.Length != entry.UncompSize)
            {
                try { plain = Inflate(block, entry.UncompSize); }
                catch (Exception e) when (e is InvalidDataException || e is IOException) { return new PkgVerdict(PkgStatus.InflateError, e.Message); }
            }
            // Catches inflated output that is short, or that Inflate cut off past the expected
            // size.
            if (plain.Length != entry.UncompSize)
                return new PkgVerdict(PkgStatus.SizeMismatch, "tamaño " + plain.Length + " y el registro dice " + entry.UncompSize);
            uint crc = Crc32Util.Compute(plain);
            if (crc != entry.Crc32)
                return new PkgVerdict(PkgStatus.CrcMismatch, "crc " + crc + " y el registro dice " + entry.Crc32);
            return new PkgVerdict(PkgStatus.Ok);
        }

        /// <summary>Deja de inflar en cuanto pasa del tamaño esperado: basta para ver que no cuadra.</summary>
        private static byte[] Inflate(byte[] block, int expected)
        {
            using (var input = new DeflateStream(new MemoryStream(block), CompressionMode.Decompress))
            using (var output = new MemoryStream())
            {
                byte[] buf = new byte[65536];
                int n;
                while (output.Length <= expected && (n = input.Read(buf, 0, buf.Length)) > 0) output.Write(buf, 0, n);
                return output.ToArray();
            }
        }
    }
}
