/*
 * Reads a .gfb container (a 32-byte header followed by one stored block) and rejects it unless the
 * header, the block's CRC32 and the GFC1 marker agree. Parse works on bytes already in memory and
 * keeps a copy of the block in a GfbBlock, which ToPackedWrite can turn into a package write after
 * an optional CrossCheck against a manifest row. Inspect runs the same checks while streaming the
 * file in 64 KB chunks and returns only the header as a GfbFile. Each failure is reported as an
 * InvalidDataException built by Bad, prefixed with the origin.
 */
using System;
using System.Globalization;
using System.IO;
using Launcher.Core.Crypto;
using Launcher.Core.Protocol;

namespace Launcher.Core.Pkg
{
    /// <summary>
    /// A .gfb block read from disk and validated.
    /// </summary>
    public sealed class GfbBlock
    {
        // ---- the .gfb layout ------------------------------------------------------------
        //
        // [0..4)   "GFB1"                         [24..28) storedSize (bytes of the block)
        // [4..6)   version = 1 (uint16 LE)        [28..32) CRC32 of the block (uint32 LE)
        // [6..8)   flags: bit0 = GFC1-encrypted
        // [8..12)  plainSize
        // [12..16) plainCrc32
        // [16..24) mtime (int64 LE)
        // [32..)   block: a GFC1 encapsulation or raw data

        public const int HeaderSize = 32;
        public const string Magic = "GFB1";
        public const ushort SupportedVersion = 1;
        public const ushort FlagEncrypted = 0x0001;
        /// <summary>
        /// Any flag bit outside this mask makes the file invalid. For example, flags 0x0003 are
        /// rejected because bit1 is unknown.
        /// </summary>
        private const ushort KnownFlags = FlagEncrypted;
        /// <summary>
        /// The size check on the GFC1 encapsulation needs at least this many bytes of block; a
        /// shorter GFC1 block skips that check.
        /// </summary>
        private const int Gfc1HeaderSize = 24;
        private const int Gfc1SupportedVersion = 1;

        private GfbBlock(string origin, ushort version, ushort flags, int plainSize,
            uint plainCrc32, long mtime, uint storedCrc32, byte[] block)
        {
            Origin = origin;
            Version = version;
            Flags = flags;
            PlainSize = plainSize;
            PlainCrc32 = plainCrc32;
            MTime = mtime;
            StoredCrc32 = storedCrc32;
            Block = block;
        }

        public string Origin { get; }
        public ushort Version { get; }
        public ushort Flags { get; }
        public bool Encrypted => (Flags & FlagEncrypted) != 0;
        public int PlainSize { get; }
        public uint PlainCrc32 { get; }
        public long MTime { get; }
        public uint StoredCrc32 { get; }
        public byte[] Block { get; }
        /// <summary>
        /// The length comes from the copied block, which Parse only accepts when it equals the
        /// storedSize field, so the two always agree.
        /// </summary>
        public int StoredSize => Block.Length;

        /// <summary>Reads and validates one .gfb from disk.</summary>
        public static GfbBlock Load(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("ruta vacía", nameof(path));
            return Parse(File.ReadAllBytes(path), path);
        }

        public static GfbBlock Parse(byte[] raw, string origin)
        {
            if (raw == null) throw new ArgumentNullException(nameof(raw));
            // A null origin becomes empty so that Bad can read origin.Length; Bad then leaves out
            // the "origin: " prefix.
            origin = origin ?? string.Empty;

            if (raw.Length < HeaderSize)
                throw Bad(origin, "mide " + raw.Length + " B y la cabecera son " + HeaderSize);

            // Latin-1 maps each byte to exactly one char, so the four magic bytes become four
            // chars and the comparison never fails on decoding.
            string magic = Latin1.GetString(raw, 0, Magic.Length);
            if (magic != Magic) throw Bad(origin, "no empieza por GFB1 (hay '" + Printable(magic) + "')");

            ushort version = BitConverter.ToUInt16(raw, 4);
            if (version != SupportedVersion)
                throw Bad(origin, "versión " + version + ": este launcher sólo entiende la " + SupportedVersion);

            ushort flags = BitConverter.ToUInt16(raw, 6);
            if ((flags & ~KnownFlags) != 0)
                throw Bad(origin, "flags 0x" + flags.ToString("x4", CultureInfo.InvariantCulture) +
                    ": hay bits que este launcher no conoce");

            int plainSize = BitConverter.ToInt32(raw, 8);
            if (plainSize < 0) throw Bad(origin, "plainSize negativo (" + plainSize + ")");

            uint plainCrc32 = BitConverter.ToUInt32(raw, 12);
            long mtime = BitConverter.ToInt64(raw, 16);

            // Zero or negative sizes are refused, so every accepted block holds at least one byte.
            int storedSize = BitConverter.ToInt32(raw, 24);
            if (storedSize <= 0)
                throw Bad(origin, "storedSize " + storedSize + ": un bloque vacío no se puede meter en el paquete");

            // The sum is done in long so that a storedSize near int.MaxValue cannot overflow. For
            // example, storedSize 100 requires a file of exactly 132 bytes.
            long expected = (long)HeaderSize + storedSize;
            if (raw.Length != expected)
                throw Bad(origin, "declara " + storedSize + " B de bloque (" + expected +
                    " con cabecera) y el archivo mide " + raw.Length);

            uint storedCrc32 = BitConverter.ToUInt32(raw, 28);
            // The CRC covers only the stored block, encrypted or not, and never the header. It
            // starts from 0, which matches how Crc32Util chains chunks in Inspect.
            uint crc = Crc32Util.Update(0, raw, HeaderSize, storedSize);
            if (crc != storedCrc32)
                throw Bad(origin, "CRC32 del bloque " + crc + " y la cabecera dice " + storedCrc32 +
                    " (descarga corrupta)");

            byte[] block = new byte[storedSize];
            Buffer.BlockCopy(raw, HeaderSize, block, 0, storedSize);

            // The flag and the magic must agree in both directions: an encrypted flag needs GFC1
            // bytes, and a clear flag forbids them.
            bool hasGfc1 = Gfc1.HasMagic(block, 0, block.Length);
            if ((flags & FlagEncrypted) != 0 && !hasGfc1)
                throw Bad(origin, "marcado como cifrado y el bloque no empieza por GFC1");
            if ((flags & FlagEncrypted) == 0 && hasGfc1)
                throw Bad(origin, "marcado como en claro y el bloque empieza por GFC1");

            // A block with a GFC1 header says exactly how much compressed data it carries; if the
            // block is stored raw, there is no magic and there is nothing left to compare.
            if (hasGfc1 && block.Length >= Gfc1HeaderSize && Gfc1.VersionOf(block, 0) == Gfc1SupportedVersion)
            {
                // For example, a 100-byte block leaves 76 bytes after the 24-byte GFC1 header, and
                // the GFC1 header has to declare exactly 76.
                long dataSize = Gfc1.PlainSizeOf(block, 0);
                long actual = block.Length - Gfc1HeaderSize;
                if (dataSize != actual)
                    throw Bad(origin, "la cabecera GFC1 declara " + dataSize +
                        " B de deflate y el bloque deja " + actual);
            }

            return new GfbBlock(origin, version, flags, plainSize, plainCrc32, mtime, storedCrc32, block);
        }

        /// <summary>
        /// Checks the block against the manifest row of the same file: plain size and CRC32 must match.
        /// </summary>
        public void CrossCheck(ManifestEntry row)
        {
            if (row == null) throw new ArgumentNullException(nameof(row));
            // PlainSize is an int and row.Size is a long, so the comparison happens in long. Path
            // is used only in the message.
            if (PlainSize != row.Size)
                throw Bad(Origin, "plainSize " + PlainSize + " y el manifest dice " + row.Size + " para " + row.Path);
            if (PlainCrc32 != row.Crc32)
                throw Bad(Origin, "plainCrc32 " + PlainCrc32 + " y el manifest dice " + row.Crc32 + " para " + row.Path);
        }

        /// <summary>
        /// One file of the package with its relative path. Cross-checks against the manifest when the
        /// row is given, so a download that does not match gets stopped before it is written.
        /// </summary>
        public PackedWrite ToPackedWrite(string relativePath, ManifestEntry row = null)
        {
            // Without a row nothing is compared, and the header values go into the write
            // unchecked.
            if (row != null) CrossCheck(row);
            return new PackedWrite(relativePath, PlainSize, PlainCrc32, MTime, Block);
        }

        /// <summary>
        /// Validates a .gfb on disk, including the CRC32 of the block, and returns its header.
        /// Unlike <see cref="Load"/>, it does not load the whole file into memory.
        /// </summary>
        public static GfbFile Inspect(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentException("ruta vacía", nameof(path));

            // The file length is taken once from FileInfo, before the stream is opened, and is
            // checked against the declared size before any of the block is read.
            FileInfo info = new FileInfo(path);
            if (!info.Exists) throw new FileNotFoundException("no existe el .gfb", path);
            if (info.Length < HeaderSize)
                throw Bad(path, "mide " + info.Length + " B y la cabecera son " + HeaderSize);

            byte[] head = new byte[HeaderSize];
            uint blockCrc;
            byte[] blockHead;
            int blockRead;
            int storedSize;
            GfbFile file;
            bool hasGfc1;

            using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                // Only magic and storedSize are checked before streaming. Version, flags and
                // plainSize are checked by ParseHeaderOnly after the whole block has been read.
                ReadExactly(stream, head, HeaderSize, path);

                string magic = Latin1.GetString(head, 0, Magic.Length);
                if (magic != Magic) throw Bad(path, "no empieza por GFB1 (hay '" + Printable(magic) + "')");

                storedSize = BitConverter.ToInt32(head, 24);
                if (storedSize <= 0)
                    throw Bad(path, "storedSize " + storedSize + ": un bloque vacío no se puede meter en el paquete");

                long expected = (long)HeaderSize + storedSize;
                if (info.Length != expected)
                    throw Bad(path, "declara " + storedSize + " B de bloque (" + expected +
                        " con cabecera) y el archivo mide " + info.Length);

                // The magic decides whether the bytes are an encapsulation or raw data. It decides
                // nothing else: the header declares the CRC32 of the block as it sits, cipher or not.
                blockHead = new byte[Math.Min(Gfc1HeaderSize, storedSize)];
                // blockHead keeps the first min(24, storedSize) bytes of the block for the GFC1
                // checks that follow the loop.
                blockRead = 0;
                blockCrc = 0;

                byte[] buf = new byte[65536];
                int remaining = storedSize;
                while (remaining > 0)
                {
                    // No read asks for more than remaining bytes, so the loop stops exactly at
                    // storedSize and never touches bytes beyond it.
                    int n = stream.Read(buf, 0, Math.Min(buf.Length, remaining));
                    // This triggers when the stream ends before the length FileInfo reported, for
                    // example when the file shrinks during the read.
                    if (n <= 0) throw Bad(path, "el bloque se acabó a falta de " + remaining + " B");

                    // The CRC is chained chunk by chunk from 0, which gives the same value as
                    // Parse's single pass over the whole block.
                    blockCrc = Crc32Util.Update(blockCrc, buf, 0, n);

                    // The copy only happens on the first chunk or chunks, until 24 bytes are kept;
                    // every chunk after that only feeds the CRC.
                    if (blockRead < blockHead.Length)
                    {
                        int keep = Math.Min(blockHead.Length - blockRead, n);
                        Buffer.BlockCopy(buf, 0, blockHead, blockRead, keep);
                        blockRead += keep;
                    }

                    remaining -= n;
                }
            }

            // The header fields are parsed after streaming, so a bad version or flag is reported
            // only once the CRC has been computed.
            file = ParseHeaderOnly(head, path);

            if (blockCrc != file.StoredCrc32)
                throw Bad(path, "CRC32 del bloque " + blockCrc + " y la cabecera dice " +
                    file.StoredCrc32 + " (descarga corrupta)");

            // The magic test is given only the bytes actually kept in blockHead, which can be
            // fewer than 24 for a small block.
            hasGfc1 = Gfc1.HasMagic(blockHead, 0, blockRead);

            if (file.Encrypted && !hasGfc1)
                throw Bad(path, "marcado como cifrado y el bloque no empieza por GFC1");
            if (!file.Encrypted && hasGfc1)
                throw Bad(path, "marcado como en claro y el bloque empieza por GFC1");

            // The GFC1 size check mirrors Parse, but it uses storedSize because the whole block is
            // not held in memory.
            if (hasGfc1 && blockRead >= Gfc1HeaderSize && Gfc1.VersionOf(blockHead, 0) == Gfc1SupportedVersion)
            {
                long dataSize = Gfc1.PlainSizeOf(blockHead, 0);
                long actual = storedSize - Gfc1HeaderSize;
                if (dataSize != actual)
                    throw Bad(path, "la cabecera GFC1 declara " + dataSize +
                        " B de deflate y el bloque deja " + actual);
            }

            return file;
        }

        private static GfbFile ParseHeaderOnly(byte[] head, string origin)
        {
            // The version and flags checks repeat those in Parse and produce the same messages.
            ushort version = BitConverter.ToUInt16(head, 4);
            if (version != SupportedVersion)
                throw Bad(origin, "versión " + version + ": este launcher sólo entiende la " + SupportedVersion);

            ushort flags = BitConverter.ToUInt16(head, 6);
            if ((flags & ~KnownFlags) != 0)
                throw Bad(origin, "flags 0x" + flags.ToString("x4", CultureInfo.InvariantCulture) +
                    ": hay bits que este launcher no conoce");

            int plainSize = BitConverter.ToInt32(head, 8);
            if (plainSize < 0) throw Bad(origin, "plainSize negativo (" + plainSize + ")");

            // storedSize and the stored CRC are copied here as read, without a check; Inspect has
            // already validated both against the file.
            return new GfbFile(
                origin,
                version,
                flags,
                plainSize,
                BitConverter.ToUInt32(head, 12),
                BitConverter.ToInt64(head, 16),
                BitConverter.ToInt32(head, 24),
                BitConverter.ToUInt32(head, 28));
        }

        /// <summary>
        /// Stream.Read may return fewer bytes than asked for, so the loop keeps reading until count
        /// bytes are in or the stream ends.
        /// </summary>
        private static void ReadExactly(Stream s, byte[] buf, int count, string origin)
        {
            int got = 0;
            while (got < count)
            {
                int n = s.Read(buf, got, count - got);
                if (n <= 0) throw Bad(origin, "se acabó a los " + got + " B de cabecera");
                got += n;
            }
        }

        /// <summary>
        /// The exception is returned rather than thrown, so callers write "throw Bad(...)" and the
        /// compiler sees the throw.
        /// </summary>
        internal static InvalidDataException Bad(string origin, string detail)
        {
            return new InvalidDataException((origin.Length > 0 ? origin + ": " : string.Empty) + detail);
        }

        private static string Printable(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            // Any char outside printable ASCII (0x20–0x7E) becomes '.', so a binary magic shows up
            // as dots in the error message.
            foreach (char ch in s) sb.Append(ch >= 0x20 && ch < 0x7f ? ch : '.');
            return sb.ToString();
        }

        /// <summary>
        /// Code page 28591 is ISO-8859-1.
        /// </summary>
        private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);
    }
}
