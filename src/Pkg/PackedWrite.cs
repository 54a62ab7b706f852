/*
 * Carries the data of one package write batch: PackedWrite holds a file's relative path, plain
 * size, CRC32, mtime and block bytes, and copies the block to a stream; GfbFile describes a .gfb
 * header checked on disk and becomes a PackedWrite by loading its block from Origin through
 * GfbBlock; PkgWriteResult and PkgRecovery report what a batch or a recovery did.
 */
using System.IO;
using Launcher.Core.Protocol;

namespace Launcher.Core.Pkg
{
    /// <summary>Un archivo que una tanda mete en el paquete: su ruta, cómo es en claro y su bloque.</summary>
    public sealed class PackedWrite
    {
        /// <summary>
        /// The block is reached only through BlockLength and WriteBlockTo, and both use it
        /// directly, so a null block makes either throw.
        /// </summary>
        private readonly byte[] _block;

        public PackedWrite(string relativePath, int plainSize, uint plainCrc32, long mtime, byte[] block)
        {
            RelativePath = relativePath;
            PlainSize = plainSize;
            PlainCrc32 = plainCrc32;
            MTime = mtime;
            _block = block;
        }

        public string RelativePath { get; }
        public int PlainSize { get; }
        public uint PlainCrc32 { get; }
        public long MTime { get; }
        public int BlockLength { get { return _block.Length; } }

        public void WriteBlockTo(Stream stream)
        {
            // Writes the whole block in one call, starting at the stream's current position, which
            // is left just past the block.
            stream.Write(_block, 0, _block.Length);
        }
    }

    /// <summary>La cabecera de un .gfb validado en disco (ver <see cref="GfbBlock.Inspect"/>).</summary>
    public sealed class GfbFile
    {
        public GfbFile(string origin, ushort version, ushort flags, int plainSize, uint plainCrc32, long mtime,
            int storedSize, uint storedCrc32)
        {
            Origin = origin;
            Version = version;
            Flags = flags;
            PlainSize = plainSize;
            PlainCrc32 = plainCrc32;
            MTime = mtime;
            StoredSize = storedSize;
            StoredCrc32 = storedCrc32;
        }

        public string Origin { get; }
        public ushort Version { get; }
        public ushort Flags { get; }
        /// <summary>
        /// True when the FlagEncrypted bit is set in Flags, whatever the other bits hold.
        /// </summary>
        public bool Encrypted { get { return (Flags & GfbBlock.FlagEncrypted) != 0; } }
        public int PlainSize { get; }
        public uint PlainCrc32 { get; }
        public long MTime { get; }
        public int StoredSize { get; }
        public uint StoredCrc32 { get; }

        /// <summary>El bloque leído del fichero y contrastado con la fila del manifest, si se da.</summary>
        public PackedWrite ToPackedWrite(string relativePath, ManifestEntry row = null)
        {
            // Nothing is cached here: each call goes back to Origin through GfbBlock.Load.
            return GfbBlock.Load(Origin).ToPackedWrite(relativePath, row);
        }
    }

    /// <summary>Lo que hizo una tanda de <see cref="PkgWriter.Apply"/>.</summary>
    public sealed class PkgWriteResult
    {
        public int Replaced { get; set; }
        public int Added { get; set; }
        public int ContainerNumber { get; set; }
        public bool ContainerIsNew { get; set; }
        public long BytesAppended { get; set; }
        public long OrphanBytes { get; set; }

        public override string ToString()
        {
            // The container number is padded to three digits, so 7 prints as pkg007, while 1000 or
            // more keeps all its digits.
            return "sustituidos=" + Replaced + " añadidos=" + Added + " contenedor=pkg" + ContainerNumber.ToString("D3")
                + (ContainerIsNew ? " (nuevo)" : string.Empty) + " escrito=" + BytesAppended + " B huérfano=" + OrphanBytes + " B";
        }
    }

    /// <summary>Lo que hizo <see cref="PkgWriter.Recover"/>.</summary>
    public sealed class PkgRecovery
    {
        public bool HadJournal { get; set; }
        public bool WasCommitted { get; set; }
        public int RecordsRestored { get; set; }
        public string Detail { get; set; }
    }
}
