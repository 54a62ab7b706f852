using System;
using System.Collections.Generic;
using Launcher.Core.Diag;
using Launcher.Core.Protocol;

namespace Launcher.Core.State
{
    /// <summary>
    /// Lista de los ficheros del canal empaquetados dentro de los `.pkg`
    /// (`state/packed_manifest.txt`): complementa la de los ficheros sueltos para que lo
    /// empaquetado también entre en la comparación.
    /// </summary>
    public sealed class PackedManifest
    {
        /// <summary>
        /// This class has no lock, unlike AppliedManifest, so it is meant for use from one thread
        /// or as read-only after loading.
        /// </summary>
        private readonly Dictionary<string, ManifestEntry> _entries =
            new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);

        private PackedManifest(string filePath, bool exists)
        {
            FilePath = filePath;
            Exists = exists;
        }

        public string FilePath { get; }

        /// <summary>¿Existía el fichero de la lista empaquetada al cargar?</summary>
        public bool Exists { get; }

        public int Count { get { return _entries.Count; } }

        public IReadOnlyDictionary<string, ManifestEntry> Entries { get { return _entries; } }

        public bool TryGet(string key, out ManifestEntry entry)
        {
            return _entries.TryGetValue(key, out entry);
        }

        public Dictionary<string, ManifestEntry> Snapshot()
        {
            return new Dictionary<string, ManifestEntry>(_entries, StringComparer.Ordinal);
        }

        /// <summary>Carga tolerante: si no existe → lista vacía; si no se parsea, se avisa y se devuelve lo leído.</summary>
        public static PackedManifest Load(ClientPaths paths, Log log = null)
        {
            string file = paths.PackedManifestFile;
            // A missing file sets Exists to false, which callers can tell apart from a file that
            // exists but is empty.
            if (!System.IO.File.Exists(file)) return new PackedManifest(file, false);
            var m = new PackedManifest(file, true);
            try
            {
                using (var fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                           System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
                using (var reader = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false), true))
                {
                    // If parsing fails partway, the entries already added are kept and the
                    // instance is still returned with Exists set to true.
                    foreach (ManifestEntry e in ManifestParser.Parse(reader)) m._entries[e.Key] = e;
                }
                log?.Info("packed_manifest: " + m.Count + " entradas (" + file + ")");
            }
            catch (Exception e)
            {
                log?.Warn("packed_manifest ilegible (" + file + "): " + e.Message);
            }
            return m;
        }

        public static PackedManifest FromEntries(string filePath, IEnumerable<ManifestEntry> entries)
        {
            // Exists is true, so a list built in memory is treated like one that was loaded.
            var m = new PackedManifest(filePath, true);
            foreach (ManifestEntry e in entries) m._entries[e.Key] = e;
            return m;
        }

        /// <summary>Persiste ordenado por ruta, con el mismo formato que los manifiestos del canal.</summary>
        public void Save()
        {
            var entries = new List<ManifestEntry>(_entries.Values);
            entries.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath) ?? ".");
            AtomicFile.WriteAllText(FilePath, ManifestParser.Serialize(entries));
        }

        /// <summary>Borra el fichero obsoleto: si el canal deja de publicar la lista empaquetada (404), no hay nada fiable que conservar.</summary>
        public static void Delete(string filePath, Log log = null)
        {
            try
            {
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                    log?.Info("packed_manifest borrado: el canal ya no publica lista empaquetada");
                }
            }
            catch (Exception e) { log?.Warn("no se pudo borrar " + filePath + ": " + e.Message); }
        }
    }
}
