/*
 * Checks package index entries against the package data files without changing anything.
 * MatchesManifest compares only the indexed size and CRC with manifest values. VerifyEntries sorts
 * entries by package number, then offset, and asks PkgReader.Verify about each one. It tallies
 * every verdict into one PkgDeepResult. VerifyAll feeds it a whole index. Cancellation is checked
 * between entries and leaves partial counts with Cancelled set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;

namespace Launcher.Core.Update
{
    /// <summary>Una entrada problemática del <c>pkg.idx</c>.</summary>
    public sealed class PkgIssue
    {
        public PkgIssue(string key, string path, PkgIssueKind kind, string detail)
        { Key = key; Path = path; Kind = kind; Detail = detail; }
        public string Key { get; }
        public string Path { get; }
        public PkgIssueKind Kind { get; }
        public string Detail { get; }
        public override string ToString()
        {
            // Every kind other than PkgFileMissing is printed as corrupt.
            return (Kind == PkgIssueKind.PkgFileMissing ? "PKG AUSENTE " : "PKG CORRUPTO ") + Path + " " + Detail;
        }
    }

    /// <summary>Resultado de la verificación profunda. No modifica nada.</summary>
    public sealed class PkgDeepResult
    {
        /// <summary>
        /// Each entry falls into exactly one branch of VerifyEntries, so Checked equals Ok +
        /// Encrypted + Issues.Count.
        /// </summary>
        public int Checked { get; set; }
        public int Ok { get; set; }
        public int Encrypted { get; set; }
        public List<PkgIssue> Issues { get; } = new List<PkgIssue>();
        public List<int> MissingPkgFiles { get; } = new List<int>();
        /// <summary>
        /// Summed from each entry's CompSize, negatives counted as 0, including entries whose
        /// package file is missing.
        /// </summary>
        public long CompressedBytes { get; set; }
        public bool Cancelled { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Example: CompressedBytes 5767168 prints "5.5 MB" under the "0.#" format, using the
        /// current culture's decimal separator.
        /// </summary>
        public string Summary()
        {
            return "pkg: comprobados=" + Checked + " ok=" + Ok +
                (Encrypted > 0 ? " cifrados=" + Encrypted + " (sin clave: no verificables en profundidad)" : string.Empty) +
                " problemas=" + Issues.Count + (MissingPkgFiles.Count > 0 ? " pkgNNN ausentes=" + MissingPkgFiles.Count : string.Empty) +
                " (" + (CompressedBytes / (1024.0 * 1024.0)).ToString("0.#") + " MB leídos, " + Elapsed.TotalSeconds.ToString("0.#") + " s)" + (Cancelled ? " CANCELADO" : string.Empty);
        }
    }

    /// <summary>Verificación profunda del <c>pkg.idx</c>.</summary>
    public static class PkgVerifier
    {
        /// <summary>Comparación <b>solo de índice</b> (rápida, no lee los .pkg).</summary>
        public static bool MatchesManifest(PkgEntry entry, long manifestSize, uint manifestCrc)
        {
            return entry.UncompSize == manifestSize && entry.Crc32 == manifestCrc;
        }

        /// <summary>Descomprime y recalcula CRC de las entradas, en orden de pkg y offset.</summary>
        public static PkgDeepResult VerifyEntries(PkgReader reader, System.Collections.Generic.IEnumerable<KeyValuePair<string, PkgEntry>> entries, IProgress<PlanProgress> progress, CancellationToken ct)
        {
            PkgDeepResult result = new PkgDeepResult();
            Stopwatch clock = Stopwatch.StartNew();
            List<KeyValuePair<string, PkgEntry>> ordered = new List<KeyValuePair<string, PkgEntry>>(entries);
            // After sorting, each package file's entries come together in ascending offset order.
            ordered.Sort(delegate(KeyValuePair<string, PkgEntry> a, KeyValuePair<string, PkgEntry> b)
            {
                return a.Value.PkgNumber == b.Value.PkgNumber ? a.Value.Offset.CompareTo(b.Value.Offset) : a.Value.PkgNumber.CompareTo(b.Value.PkgNumber);
            });
            HashSet<int> missingSeen = new HashSet<int>();
            int n = 0;
            int total = ordered.Count;
            foreach (KeyValuePair<string, PkgEntry> kv in ordered)
            {
                if (ct.IsCancellationRequested) { result.Cancelled = true; break; }
                n++;
                // Example: with 250 entries, progress is reported at 100, 200 and 250.
                if (progress != null && (n % 100 == 0 || n == total))
                    progress.Report(new PlanProgress { Checked = n, Total = total, Current = kv.Key });
                result.Checked++;
                result.CompressedBytes += Math.Max(0, kv.Value.CompSize);
                PkgVerdict v = reader.Verify(kv.Value);
                if (v.Ok) result.Ok++;
                else if (v.Status == PkgStatus.EncryptedNoKey) result.Encrypted++;
                else if (v.Status == PkgStatus.PkgFileMissing)
                {
                    // missingSeen keeps each absent package number once in MissingPkgFiles, while
                    // every affected entry still adds its own issue.
                    if (missingSeen.Add(kv.Value.PkgNumber)) result.MissingPkgFiles.Add(kv.Value.PkgNumber);
                    result.Issues.Add(new PkgIssue(kv.Key, kv.Key, PkgIssueKind.PkgFileMissing, v.Detail ?? string.Empty));
                }
                else result.Issues.Add(new PkgIssue(kv.Key, kv.Key, PkgIssueKind.Corrupto, v.Status + ": " + (v.Detail ?? string.Empty)));
            }
            // Sorted so the missing package numbers come out in ascending order, independent of
            // entry order.
            result.MissingPkgFiles.Sort();
            result.Elapsed = clock.Elapsed;
            return result;
        }

        /// <summary>Verifica todo el índice leyendo los <c>.pkg</c>.</summary>
        public static PkgDeepResult VerifyAll(PkgReader reader, PkgIndex index, IProgress<PlanProgress> progress, CancellationToken ct)
        {
            return VerifyEntries(reader, index.Entries, progress, ct);
        }
    }
}
