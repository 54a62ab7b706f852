using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Launcher.Core.Pkg
{
    /// <summary>
    /// pkg.sp: la tabla de contenedores del paquete y su tamaño, una fila por línea
    /// ("pkgNNN.pkg &lt;bytes&gt;"). Un registro que apunte a un contenedor por encima del número de
    /// filas lo descarta el cliente.
    /// </summary>
    public sealed class PkgSp
    {
        private readonly SortedDictionary<int, long> _rows = new SortedDictionary<int, long>();

        private PkgSp(byte[] original)
        {
            OriginalBytes = original;
        }

        /// <summary>El fichero tal como se cargó (el diario de PkgWriter lo guarda para deshacer).</summary>
        public byte[] OriginalBytes { get; }

        public int Count { get { return _rows.Count; } }

        public int MaxNumber
        {
            get
            {
                int max = 0;
                foreach (int n in _rows.Keys) max = Math.Max(max, n);
                return max;
            }
        }

        /// <summary>Sin fichero: tabla vacía.</summary>
        public static PkgSp Load(string path)
        {
            byte[] raw = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            var sp = new PkgSp(raw);
            foreach (string line in Encoding.ASCII.GetString(raw).Split('\n'))
            {
                string t = line.Trim();
                if (t.Length == 0) continue;
                string[] parts = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                int number;
                long length;
                if (parts.Length != 2 || !TryParseName(parts[0], out number)
                    || !long.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out length))
                    throw new InvalidDataException("pkg.sp: fila ilegible '" + t + "'");
                sp._rows[number] = length;
            }
            return sp;
        }

        private static bool TryParseName(string name, out int number)
        {
            number = 0;
            return name.Length >= 10 && name.StartsWith("pkg", StringComparison.OrdinalIgnoreCase)
                && name.EndsWith(".pkg", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(name.Substring(3, name.Length - 7), NumberStyles.None, CultureInfo.InvariantCulture, out number);
        }

        public void Set(int container, long length)
        {
            _rows[container] = length;
        }

        public void Save(string path)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<int, long> row in _rows)
                sb.Append("pkg").Append(row.Key.ToString("D3", CultureInfo.InvariantCulture)).Append(".pkg ")
                  .Append(row.Value.ToString(CultureInfo.InvariantCulture)).Append('\n');
            WriteAllBytesDurable(path, Encoding.ASCII.GetBytes(sb.ToString()));
        }

        /// <summary>Escribe y vuelca a disco antes de volver.</summary>
        public static void WriteAllBytesDurable(string path, byte[] bytes)
        {
            using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.Write(bytes, 0, bytes.Length);
                fs.Flush(true);
            }
        }
    }
}
