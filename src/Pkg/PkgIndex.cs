using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Launcher.Core.Protocol;

namespace Launcher.Core.Pkg
{
    /// <summary>Un registro del pkg.idx: dónde está el bloque de un archivo y cómo es el archivo.</summary>
    public struct PkgEntry
    {
        /// <summary>Contenedor: "pkg" + número a 3 dígitos + ".pkg".</summary>
        public int PkgNumber { get; set; }
        public int Offset { get; set; }
        /// <summary>Largo del bloque dentro del contenedor.</summary>
        public int CompSize { get; set; }
        /// <summary>Tamaño del archivo en claro.</summary>
        public int UncompSize { get; set; }
        /// <summary>CRC32 del archivo en claro.</summary>
        public uint Crc32 { get; set; }
    }

    /// <summary>
    /// El pkg.idx del cliente, leído como lo escribe <see cref="PkgWriter"/>: cabecera de 292 bytes
    /// ("PackVer01" en +260, dword 0 en +288) y registros de 592 bytes.
    /// </summary>
    public sealed class PkgIndex
    {
        public const int HeaderSize = 292;
        public const int RecordSize = 592;
        public const string Magic = "PackVer01";

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly Dictionary<string, PkgEntry> _entries = new Dictionary<string, PkgEntry>(StringComparer.Ordinal);

        private PkgIndex() { }

        public int Count { get { return _entries.Count; } }

        public IReadOnlyDictionary<string, PkgEntry> Entries { get { return _entries; } }

        /// <summary>Registros con número −1, que el cliente ignora.</summary>
        public int SkippedInvalid { get; private set; }

        /// <summary>La clave de una ruta relativa, la misma que <see cref="ManifestEntry.Key"/>.</summary>
        public static string NormalizeKey(string relativePath)
        {
            return ManifestEntry.NormalizeKey(relativePath);
        }

        public bool TryGet(string key, out PkgEntry entry)
        {
            return _entries.TryGetValue(key, out entry);
        }

        public bool Contains(string key)
        {
            return _entries.ContainsKey(key);
        }

        public static PkgIndex Load(string path)
        {
            byte[] raw = File.ReadAllBytes(path);
            if (raw.Length < HeaderSize) throw new InvalidDataException("pkg.idx demasiado corto (" + raw.Length + " B)");
            if (Latin1.GetString(raw, 260, Magic.Length) != Magic) throw new InvalidDataException("pkg.idx sin magic " + Magic);
            if (BitConverter.ToInt32(raw, 288) != 0) throw new InvalidDataException("pkg.idx: el dword +288 no es 0");
            if ((raw.Length - HeaderSize) % RecordSize != 0)
                throw new InvalidDataException("pkg.idx: " + (raw.Length - HeaderSize) + " B de registros no son múltiplo de " + RecordSize);

            var index = new PkgIndex();
            for (int pos = HeaderSize; pos < raw.Length; pos += RecordSize)
            {
                if (BitConverter.ToInt32(raw, pos) == -1) { index.SkippedInvalid++; continue; }
                string name = CString(raw, pos + 60);
                if (name.Length == 0) continue;
                // Con rutas repetidas gana el último registro, como al buscar en PkgWriter.
                index._entries[NormalizeKey(CString(raw, pos + 320) + name)] = new PkgEntry
                {
                    Offset = BitConverter.ToInt32(raw, pos + 4),
                    CompSize = BitConverter.ToInt32(raw, pos + 12),
                    Crc32 = BitConverter.ToUInt32(raw, pos + 16),
                    UncompSize = BitConverter.ToInt32(raw, pos + 56),
                    PkgNumber = BitConverter.ToInt32(raw, pos + 584)
                };
            }
            return index;
        }

        private static string CString(byte[] buf, int offset)
        {
            int end = offset;
            while (end < offset + 260 && buf[end] != 0) end++;
            return Latin1.GetString(buf, offset, end - offset);
        }
    }
}
