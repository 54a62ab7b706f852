/*
 * Computes a SHA-256 over the bytes of the local package index that follow its fixed header, and
 * compares it with the "before" and "after" digests published in a key=value signature text.
 * TryParse reads that text into RemoteSignatures. TryComputeLocal streams the index in 64 KiB
 * chunks and derives the record count from the file length. Check chains the two and returns a
 * PkgSignatureResult whose State separates a missing remote text, an unusable one, an unreadable
 * local file, a match, a difference on an already patched package and a plain mismatch. Nothing is
 * written to disk.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Launcher.Core.Pkg;

namespace Launcher.Core.Update
{
    /// <summary>Firma reproducible del <c>pkg.idx</c> vivo.</summary>
    public static class PkgSignature
    {
        /// <summary>Las tandas dejan intactos los 292 primeros bytes del índice.</summary>
        public const int RecordsOffset = PkgIndex.HeaderSize;

        /// <summary>
        /// Digests are stored already lowercased by TryParse, so Match can use an ordinal
        /// comparison against the lowercase output of ToHex.
        /// </summary>
        public sealed class RemoteSignatures
        {
            /// <summary>Sha del <c>pkg.idx</c> ANTES de aplicar la tanda. Comprueba el estado del paquete antes de actualizarlo.</summary>
            public string Before { get; internal set; }
            /// <summary>Registros que describe <see cref="Before"/>.</summary>
            public int BeforeRecords { get; internal set; }
            /// <summary>Sha del <c>pkg.idx</c> DESPUÉS de aplicar la tanda. Comprueba una actualización ya hecha.</summary>
            public string After { get; internal set; }
            /// <summary>Registros que describe <see cref="After"/>.</summary>
            public int AfterRecords { get; internal set; }
            /// <summary>Si el pkg_idx.sig traía alguno de los dos lados.</summary>
            public bool Any { get { return Before != null || After != null; } }
            /// <summary>El lado de referencia con el que coincide el local, o null.</summary>
            public string Match(string local)
            {
                if (local == null) return null;
                // If Before and After hold the same digest, "antes" wins because Before is tested
                // first.
                if (Before != null && string.Equals(Before, local, StringComparison.Ordinal)) return "antes";
                if (After != null && string.Equals(After, local, StringComparison.Ordinal)) return "despues";
                return null;
            }
        }

        /// <summary>
        /// Splitting on '\n' and trimming '\r' accepts both LF and CRLF text. Lines with no '=' or
        /// a leading '=' are skipped, unknown keys are ignored, and a repeated key overwrites the
        /// earlier value. The result is true only when at least one digest parsed, so record counts
        /// alone give false. sigs is never null, even on failure.
        /// </summary>
        public static bool TryParse(string text, out RemoteSignatures sigs)
        {
            sigs = new RemoteSignatures();
            if (string.IsNullOrWhiteSpace(text)) return false;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim().Trim('\r');
                if (line.Length == 0) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string val = line.Substring(eq + 1).Trim();
                if (key.Equals("sha256", StringComparison.OrdinalIgnoreCase))
                {
                    // A value is kept only when it has exactly 64 hex characters; any other length
                    // or character leaves Before null.
                    if (val.Length == 64 && IsHex(val)) sigs.Before = val.ToLowerInvariant();
                }
                else if (key.Equals("sha256_after", StringComparison.OrdinalIgnoreCase))
                {
                    if (val.Length == 64 && IsHex(val)) sigs.After = val.ToLowerInvariant();
                }
                else if (key.Equals("records", StringComparison.OrdinalIgnoreCase))
                {
                    int r;
                    // NumberStyles.None allows digits only, so "+5" or "-1" fail and the count
                    // stays 0.
                    if (int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out r)) sigs.BeforeRecords = r;
                }
                else if (key.Equals("records_after", StringComparison.OrdinalIgnoreCase))
                {
                    int r;
                    if (int.TryParse(val, NumberStyles.None, CultureInfo.InvariantCulture, out r)) sigs.AfterRecords = r;
                }
            }
            return sigs.Any;
        }

        /// <summary>Compatibilidad: lado ANTES.</summary>
        public static bool TryParse(string text, out string sha256, out int records)
        {
            RemoteSignatures sigs;
            // Only the Before side counts here: a text carrying just sha256_after returns false
            // with sha256 null.
            bool ok = TryParse(text, out sigs);
            sha256 = sigs.Before;
            records = sigs.BeforeRecords;
            return ok && sha256 != null;
        }

        /// <summary>Firma el pkg.idx en disco como el publicador: sha256 de lo que hay tras los 292 bytes, registros por tamaño.</summary>
        public static bool TryComputeLocal(string idxPath, out string sha256, out int records)
        {
            // Outputs are reset first so every false return leaves sha256 null.
            sha256 = null;
            records = 0;
            try
            {
                // FileShare.ReadWrite | Delete lets the index be opened even while another handle
                // has it open for writing or deletion.
                using (FileStream fs = new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536))
                {
                    long len = fs.Length;
                    if (len < RecordsOffset) return false;
                    long body = len - RecordsOffset;
                    // Example: length 292 + 3 × RecordSize gives body 3 × RecordSize and records
                    // 3. A length below the header, or a body that is not a whole number of
                    // records, returns false.
                    if (body % PkgIndex.RecordSize != 0) return false;
                    records = (int)(body / PkgIndex.RecordSize);
                    fs.Seek(RecordsOffset, SeekOrigin.Begin);
                    using (SHA256 h = SHA256.Create())
                    {
                        byte[] buf = new byte[65536];
                        int n;
                        while ((n = fs.Read(buf, 0, buf.Length)) > 0)
                            h.TransformBlock(buf, 0, n, null, 0);
                        // The empty final block finalizes the hash so Hash can be read. A file
                        // holding only the header yields the digest of zero bytes and records 0.
                        h.TransformFinalBlock(new byte[0], 0, 0);
                        sha256 = ToHex(h.Hash);
                    }
                }
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Comprueba el pkg.idx frente a la firma remota (antes y después juntos).</summary>
        public static PkgSignatureResult Check(string remoteText, string idxPath, bool packageIsPristine)
        {
            // Each early return fixes State and Detail, and later steps run only if earlier ones
            // passed. The remote digests are copied into the result before the local file is
            // checked, so they are reported even when the local side fails.
            PkgSignatureResult r = new PkgSignatureResult();
            if (string.IsNullOrWhiteSpace(remoteText)) { r.State = PkgSignatureState.NoRemote; r.Detail = "el canal no publica pkg_idx.sig"; return r; }
            RemoteSignatures sigs;
            if (!TryParse(remoteText, out sigs)) { r.State = PkgSignatureState.Unparsable; r.Detail = "pkg_idx.sig sin un sha256 utilizable"; return r; }
            r.RemoteSha256 = sigs.Before; r.RemoteRecords = sigs.BeforeRecords;
            r.RemoteSha256After = sigs.After; r.RemoteRecordsAfter = sigs.AfterRecords;
            if (!File.Exists(idxPath)) { r.State = PkgSignatureState.NoLocal; r.Detail = "no hay pkg.idx en " + idxPath; return r; }
            string local;
            int records;
            // The file can still fail here after File.Exists, through an open or read error or a
            // bad size. These cases share NoLocal with a different Detail.
            if (!TryComputeLocal(idxPath, out local, out records)) { r.State = PkgSignatureState.NoLocal; r.Detail = "no se pudo firmar el pkg.idx local"; return r; }
            r.LocalSha256 = local; r.LocalRecords = records;
            string side = sigs.Match(local);
            if (side != null)
            {
                r.Matched = side;
                r.State = PkgSignatureState.Match;
                r.Detail = records + " registros, firma igual a la de referencia (" + side + " de la tanda)";
                return r;
            }
            // Short cuts each digest to 16 characters plus "…" and prints "?" when Before is null.
            // The After part appears only if that side was published.
            string where = "local " + records + " registros " + Short(local) + " vs referencia " + sigs.BeforeRecords + " registros " + Short(sigs.Before) + (sigs.After != null ? " / " + sigs.AfterRecords + " registros " + Short(sigs.After) : string.Empty);
            // Differing digests on a package that is not pristine are reported as
            // DifferentButPatched instead of Mismatch.
            if (!packageIsPristine)
            { r.State = PkgSignatureState.DifferentButPatched; r.Detail = where + " (esperable: este paquete ya ha recibido tandas)"; return r; }
            r.State = PkgSignatureState.Mismatch;
            r.Detail = where;
            return r;
        }

        private static string Short(string sha) { return sha == null ? "?" : sha.Substring(0, Math.Min(16, sha.Length)) + "…"; }

        private static bool IsHex(string s)
        {
            foreach (char c in s)
            {
                bool hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F');
                if (!hex) return false;
            }
            return true;
        }

        /// <summary>
        /// Two lowercase hex digits per byte, so a 32-byte hash becomes 64 characters, the same
        /// form TryParse keeps.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
