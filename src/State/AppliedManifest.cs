using System;
using System.Collections.Generic;
using Launcher.Core.Diag;
using Launcher.Core.Protocol;

namespace Launcher.Core.State
{
    /// <summary>
    /// Manifiesto aplicado. Jerarquía de carga: 1) el fichero persistido gana (incluso vacío),
    /// 2) si no existe, se siembra desde `GameDataFileList_old.txt` del nativo, 3) sin ninguno
    /// de los dos → primera ejecución (base vacía).
    /// </summary>
    public sealed class AppliedManifest
    {
        /// <summary>
        /// All access to the entries goes through this lock, so one instance can be shared across
        /// threads; Save copies under the lock and then sorts and writes outside it.
        /// </summary>
        private readonly object _gate = new object();
        /// <summary>
        /// Keys compare ordinally, so paths that differ only in case are kept as separate entries.
        /// </summary>
        private readonly Dictionary<string, ManifestEntry> _entries = new Dictionary<string, ManifestEntry>(StringComparer.Ordinal);

        private AppliedManifest(string filePath, AppliedSource source)
        {
            FilePath = filePath;
            Source = source;
        }

        public string FilePath { get; }

        public AppliedSource Source { get; }

        /// <summary>¿Se dispone de una base de comparación? En <c>None</c> (primera ejecución) no.</summary>
        public bool HasBaseline => Source != AppliedSource.None;

        public int Count { get { lock (_gate) return _entries.Count; } }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while other threads call Set or Remove.
        /// </summary>
        public Dictionary<string, ManifestEntry> Snapshot()
        {
            lock (_gate) return new Dictionary<string, ManifestEntry>(_entries, StringComparer.Ordinal);
        }

        public bool TryGet(string key, out ManifestEntry entry)
        {
            lock (_gate)
            {
                return _entries.TryGetValue(key, out entry);
            }
        }

        /// <summary>
        /// Replaces any existing entry with the same key, so setting the same key twice keeps only
        /// the last one.
        /// </summary>
        public void Set(ManifestEntry entry) { lock (_gate) _entries[entry.Key] = entry; }

        public bool Remove(string key) { lock (_gate) return _entries.Remove(key); }

        /// <summary>
        /// Carga con la jerarquía del nativo: la propia (<c>applied_manifest.txt</c>), la importada
        /// del nativo (<c>GameDataFileList_old.txt</c>) — que se usa SOLO para sembrar el applied y
        /// jamás se escribe — y, si no hay ni una ni otra, la primera ejecución (base vacía).
        /// </summary>
        public static AppliedManifest Load(ClientPaths paths, Log log = null)
        {
            // The own file wins even when it parses to zero entries, so an empty applied manifest
            // still counts as a baseline.
            string own = paths.AppliedManifestFile;
            if (System.IO.File.Exists(own))
            {
                var m = new AppliedManifest(own, AppliedSource.AppliedFile);
                m.Fill(ReadEntries(own));
                log?.Info("applied_manifest: " + m.Count + " entradas (" + own + ")");
                return m;
            }

            string legacy = paths.NativeOldManifestFile;
            if (!string.IsNullOrEmpty(legacy) && System.IO.File.Exists(legacy))
            {
                // The path stays the own file, not the legacy one, so a later Save writes
                // applied_manifest.txt and never touches GameDataFileList_old.txt.
                var m = new AppliedManifest(own, AppliedSource.NativeOld);
                m.Fill(ReadEntries(legacy));
                log?.Info("applied_manifest ausente: baseline importado de GameDataFileList_old.txt del nativo (" + m.Count + " entradas)");
                return m;
            }

            log?.Info("sin baseline (ni applied_manifest.txt ni GameDataFileList_old.txt): primera ejecución");
            // With no source at all, HasBaseline is false and the manifest starts empty.
            return new AppliedManifest(own, AppliedSource.None);
        }

        /// <summary>Base vacía con origen explícito (pruebas; primera ejecución sin nada que sembrar).</summary>
        public static AppliedManifest CreateEmpty(string filePath, AppliedSource source = AppliedSource.None)
        {
            return new AppliedManifest(filePath, source);
        }

        /// <summary>Base desde entradas ya parseadas.</summary>
        public static AppliedManifest FromEntries(string filePath, IEnumerable<ManifestEntry> entries,
            AppliedSource source = AppliedSource.AppliedFile)
        {
            var m = new AppliedManifest(filePath, source);
            m.Fill(entries);
            return m;
        }

        private void Fill(IEnumerable<ManifestEntry> entries)
        {
            lock (_gate)
            {
                // When keys are duplicated, the later entry overwrites the earlier one.
                foreach (ManifestEntry e in entries) _entries[e.Key] = e;
            }
        }

        private static IReadOnlyList<ManifestEntry> ReadEntries(string file)
        {
            // The file is opened with wide sharing so that reading still works while another
            // process holds it for writing or deleting.
            using (var fs = new System.IO.FileStream(file, System.IO.FileMode.Open, System.IO.FileAccess.Read,
                       System.IO.FileShare.Read | System.IO.FileShare.Write | System.IO.FileShare.Delete))
            using (var reader = new System.IO.StreamReader(fs, new System.Text.UTF8Encoding(false), true))
            {
                return ManifestParser.Parse(reader);
            }
        }

        /// <summary>
        /// Persiste las entradas ordenadas por ruta, con escritura atómica (temporal + replace).
        /// </summary>
        public void Save()
        {
            List<ManifestEntry> entries;
            lock (_gate) entries = new List<ManifestEntry>(_entries.Values);
            // Sorting ordinally by path gives the same bytes for the same set of entries, whatever
            // order they were inserted in.
            entries.Sort((a, b) => string.CompareOrdinal(a.Path, b.Path));
            string text = ManifestParser.Serialize(entries);
            // GetDirectoryName returns null for a root or bare path; the "." fallback keeps
            // CreateDirectory from throwing.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath) ?? ".");
            AtomicFile.WriteAllText(FilePath, text);
        }
    }
}
