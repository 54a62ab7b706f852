using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    /// <summary>
    /// Outcome of one read-only check. Missing, Mismatch and Unreadable hold manifest keys, not
    /// resolved disk paths.
    /// </summary>
    public sealed class VerifyResult
    {
        public int Checked { get; set; }
        public int Ok { get; set; }
        /// <summary>
        /// Files absent on disk but found in the package with the channel's size and CRC. Each one
        /// is also counted in Ok.
        /// </summary>
        public int MissingInPkg { get; set; }
        public List<string> Missing { get; } = new List<string>();
        public List<string> Mismatch { get; } = new List<string>();
        public List<string> Unreadable { get; } = new List<string>();

        public PkgDeepResult? Deep { get; set; }
        public List<PkgIssue> PkgIssues { get; } = new List<PkgIssue>();
        public List<string> ShadowedByPkg { get; } = new List<string>();
        /// <summary>
        /// Loose-required files absent on disk. Each one is also in Missing, so this is a subset of
        /// it, not an extra count.
        /// </summary>
        public int MissingLooseRequired { get; set; }

        public bool Cancelled { get; set; }
        public TimeSpan Elapsed { get; set; }

        public List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Built anew on every read, so changes to the returned set are lost. Ordinal comparison
        /// matches keys exactly, and a key in several lists appears once.
        /// </summary>
        public HashSet<string> RepairKeys
        {
            get
            {
                var s = new HashSet<string>(StringComparer.Ordinal);
                foreach (string k in Missing) s.Add(k);
                foreach (string k in Mismatch) s.Add(k);
                foreach (string k in Unreadable) s.Add(k);
                return s;
            }
        }
        /// <summary>
        /// ShadowedByPkg and package issues do not affect this. A result can be AllOk while the
        /// game still reads stale package copies.
        /// </summary>
        public bool AllOk { get { return Missing.Count + Mismatch.Count + Unreadable.Count == 0; } }

        /// <summary>Lo que ni el cliente arregla usando el canal.</summary>
        public bool HasUnrepairable
        {
            // Package problems found by the entry check or by the deep check. Redownloading loose
            // files does not clear these.
            get { return PkgIssues.Count > 0 || (Deep != null && Deep.Issues.Count > 0); }
        }

        public string Summary()
        {
            return "verificados=" + Checked.ToString() +
                " ok=" + Ok.ToString() +
                " distintos=" + Mismatch.Count.ToString() +
                " ausentes=" + Missing.Count.ToString() +
                (MissingInPkg > 0 ? " (en pkg=" + MissingInPkg.ToString() + ")" : "") +
                (MissingLooseRequired > 0 ? " (sueltos obligatorios ausentes=" + MissingLooseRequired.ToString() + ")" : "") +
                " ilegibles=" + Unreadable.Count.ToString() +
                (PkgIssues.Count > 0 ? " PKG-NO-REPARABLE=" + PkgIssues.Count.ToString() : "") +
                (ShadowedByPkg.Count > 0 ? " tapados-por-pkg=" + ShadowedByPkg.Count.ToString() : "") +
                (Deep != null ? " | " + Deep.Summary() : "") +
                (Cancelled ? " CANCELADO" : "");
        }
    }

    /// <summary>Comprueba en solo lectura los ficheros del disco contra applied_manifest.txt.
    /// Lo que falta en disco pero está en el paquete con el tamaño y CRC del canal se
    /// da por bueno; un suelto que difiere de la copia del paquete se anota como tapado.
    /// Con un lector de paquete se contrastan además las entradas encontradas en él.</summary>
    public static class LooseVerifier
    {
        /// <summary>
        /// Caps the detail lines kept in Lines and also sets the progress step. Progress is
        /// reported every 200 entries and on the last one.
        /// </summary>
        public const int MaxLines = 200;

        public static VerifyResult Run(ClientPaths paths, AppliedManifest applied, PkgIndex? pkg,
            IProgress<PlanProgress>? progress, CancellationToken ct, string? langIniName = null,
            PkgReader? reader = null)
        {
            var r = new VerifyResult();
            var sw = System.Diagnostics.Stopwatch.StartNew();

            Dictionary<string, ManifestEntry> snap = applied.Snapshot();
            // Entries found in the package are collected only when a reader is given, so the deep
            // check can run after the loop.
            var toCheck = reader != null ? new List<KeyValuePair<string, PkgEntry>>() : null;
            int total = snap.Count;
            int done = 0;

            foreach (KeyValuePair<string, ManifestEntry> kv in snap)
            {
                // When cancelled, the counts cover only the entries handled so far, and the deep
                // check is skipped.
                if (ct.IsCancellationRequested) { r.Cancelled = true; break; }
                done++;
                ManifestEntry e = kv.Value;
                if (progress != null && (done % MaxLines == 0 || done == total))
                    progress.Report(new PlanProgress { Checked = done, Total = total, Current = e.Path });

                // Lo que escribe el propio lanzador, lo protegido y el estado del
                // jugador no se comparan con el canal. Se saltan antes de tocar el
                // contador de comprobados.
                if (UpdatePlanner.IsSelfUpdatePath(kv.Key) || UpdatePlanner.IsProtectedPath(kv.Key)
                    || UpdatePlanner.IsLauncherOwned(kv.Key, langIniName) || UpdatePlanner.IsPlayerState(kv.Key))
                    continue;

                // Checked counts only entries that reach the comparison. Skipped kinds are not
                // counted, so Checked can be lower than the snapshot size.
                r.Checked++;
                bool inPkg = false;
                PkgEntry pkgEntry = default(PkgEntry);
                bool pkgMatches = false;
                if (pkg != null)
                {
                    // Se mira si el fichero está en el paquete y si esa copia
                    // coincide con lo que dice el canal.
                    inPkg = pkg != null && pkg.TryGet(kv.Key, out pkgEntry);
                    pkgMatches = inPkg && PkgVerifier.MatchesManifest(pkgEntry, e.Size, e.Crc32);
                    if (inPkg && toCheck != null)
                        toCheck.Add(new KeyValuePair<string, PkgEntry>(kv.Key, pkgEntry));
                }

                // A file that does not exist is never opened. Only size and CRC reads below can
                // make a file Unreadable.
                string local = paths.Resolve(e.Path);
                if (!File.Exists(local))
                {
                    // Si está en el paquete y coincide, no falta nada: se cuenta
                    // como bueno y no aparece en "ausentes".
                    if (UpdatePlanner.IsLooseRequired(kv.Key))
                    {
                        // Los que deben estar sueltos y faltan se vuelven a bajar.
                        r.Missing.Add(kv.Key);
                        r.MissingLooseRequired++;
                        Add(r, "AUSENTE (debe estar SUELTO) " + e.Path + (inPkg ? " [está en el pkg: el overlay no lo ve]" : ""));
                        continue;
                    }
                    if (inPkg)
                    {
                        if (pkgMatches)
                        {
                            r.MissingInPkg++;
                            r.Ok++;
                        }
                        else
                        {
                            // The file is listed both as missing and as shadowed. A redownloaded
                            // loose copy would still be hidden by the package entry that differs.
                            r.Missing.Add(kv.Key);
                            r.ShadowedByPkg.Add(kv.Key);
                            Add(r, "AUSENTE + PKG≠CANAL " + e.Path + " se vuelve a bajar, pero el paquete lo tapa (pkg=" + pkgEntry.UncompSize.ToString() + "/" + pkgEntry.Crc32.ToString() + " canal=" + e.Size.ToString() + "/" + e.Crc32.ToString() + ")");
                        }
                        continue;
                    }
                    r.Missing.Add(kv.Key);
                    Add(r, "AUSENTE " + e.Path);
                    continue;
                }
                try
                {
                    long len = new FileInfo(local).Length;
                    // Size is compared first, so the CRC is only computed when the sizes match.
                    // For example, local=100 and applied=120 give a SIZE line without reading the
                    // file.
                    if (len != e.Size)
                    {
                        r.Mismatch.Add(kv.Key);
                        Add(r, "SIZE " + e.Path + " local=" + len.ToString() + " applied=" + e.Size.ToString()
                            + (pkgMatches ? " [el juego lee la copia del pkg, que sí coincide]" : ""));
                        continue;
                    }
                    uint crc = Crc32Util.ComputeFile(local);
                    if (crc != e.Crc32)
                    {
                        r.Mismatch.Add(kv.Key);
                        Add(r, "CRC " + e.Path + " local=" + crc.ToString() + " applied=" + e.Crc32.ToString()
                            + (pkgMatches ? " [el juego lee la copia del pkg, que sí coincide]" : ""));
                        continue;
                    }
                    // A loose file that matches the channel is Ok even if it is shadowed.
                    // Shadowing is noted separately and does not add to the repair keys.
                    r.Ok++;

                    // Tapaje: si el paquete tiene este mismo fichero con otro tamaño
                    // o CRC, el juego lee la versión del paquete y no el suelto.
                    if (inPkg && !UpdatePlanner.IsLooseRequired(kv.Key)
                        && (pkgEntry.UncompSize != len || pkgEntry.Crc32 != crc))
                    {
                        r.ShadowedByPkg.Add(kv.Key);
                        Add(r, "TAPADO POR EL PKG " + e.Path + " suelto=" + len.ToString() + "/" + crc.ToString()
                            + " pkg=" + pkgEntry.UncompSize.ToString() + "/" + pkgEntry.Crc32.ToString());
                    }
                }
                catch (Exception ex)
                {
                    r.Unreadable.Add(kv.Key);
                    Add(r, "ILEGIBLE " + e.Path + " " + ex.Message);
                }
            }

            // The deep check runs only after a full pass with at least one package entry. If it is
            // cancelled, the whole result is marked cancelled.
            if (reader != null && toCheck != null && toCheck.Count > 0 && !r.Cancelled)
            {
                r.Deep = PkgVerifier.VerifyEntries(reader, toCheck, progress, ct);
                if (r.Deep.Cancelled) r.Cancelled = true;
                foreach (PkgIssue i in r.Deep.Issues) Add(r, i.ToString());
            }

            r.Elapsed = sw.Elapsed;
            return r;
        }

        /// <summary>
        /// Lines past MaxLines are dropped without notice. The counts and lists still hold every
        /// entry.
        /// </summary>
        private static void Add(VerifyResult r, string line)
        {
            if (r.Lines.Count < MaxLines)
                r.Lines.Add("  " + line);
        }
    }
}
