/*
 * Applies a batch of packed files to the client's package. Blocks are appended to one container,
 * pkg.sp gets that container's new length, and pkg.idx records are overwritten in place for
 * existing paths or appended for new ones. Apply validates everything first, writes a durable undo
 * journal, then writes data in the order container, pkg.sp, pkg.idx. On failure, Recover uses the
 * journal to truncate or delete the container, restore pkg.sp and the overwritten records, and cut
 * pkg.idx back to its old length. Success appends COMMIT and deletes the journal, while a journal
 * left on disk blocks further Apply calls until Recover runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace Launcher.Core.Pkg {
    /// <summary>
    /// Escribe archivos sueltos dentro del paquete propietario del cliente:
    /// pkg.sp + pkg.idx + contenedores pkgNNN.pkg.
    ///
    ///   ANTES del primer byte: el diario (launcher/state/pkg_journal.log)
    ///   queda durable y dice, en texto plano, cómo deshacerlo todo: el largo
    ///   original del pkg.idx, el pkg.sp entero en su forma original y los
    ///   592 bytes crudos de cada registro que se va a pisar.
    ///
    ///   ORDEN de escritura: primero se anexan los bloques al contenedor,
    ///   luego pkg.sp y por último pkg.idx.
    ///
    ///   RECUPERACIÓN: mientras hay diario sin COMMIT, Recover deshace todo
    ///   (idx, sp, truncado del contenedor, restauración de cada registro
    ///   pisado). Al final se anota COMMIT y se borra el diario.
    /// </summary>
    public sealed class PkgWriter {
        /// <summary>
        /// 64 MiB. Once a batch would push the current container past this limit, the next
        /// container number is used.
        /// </summary>
        public const long DefaultMaxContainer = 64L * 1024 * 1024;
        /// <summary>offset/length del bloque son int32 → hasta 2 GiB.</summary>
        public const long HardMaxContainer = int.MaxValue;

        /// <summary>FILE_ATTRIBUTE_ARCHIVE.</summary>
        private const int AttributeArchive = 0x20;

        /// <summary>
        /// Code page 28591 maps each char to one byte, so names and directories occupy exactly
        /// their character count in a record.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        private readonly string _gameDir;
        private readonly string _journalPath;
        private readonly Func<bool> _gameRunning;
        private readonly long _maxContainer;

        /// <param name="gameDir">Carpeta del cliente (donde viven pkg.sp/pkg.idx).</param>
        /// <param name="journalPath">Por defecto launcher/state/pkg_journal.log.</param>
        /// <param name="gameRunning">Por defecto mira si GrandFantasia.exe corre en la carpeta.</param>
        /// <param name="maxContainer">Techo del contenedor.</param>
        public PkgWriter(string gameDir, string journalPath = null,
            Func<bool> gameRunning = null, long maxContainer = DefaultMaxContainer) {
            _gameDir = gameDir ?? throw new ArgumentNullException(nameof(gameDir));
            _journalPath = journalPath ?? DefaultJournalPath(gameDir);
            // The default check looks for the client process started from this game folder.
            _gameRunning = gameRunning ?? (() => IsGameRunning(_gameDir));
            // Must be positive and at most int.MaxValue, because block offsets are stored as
            // 32-bit values.
            if (maxContainer < 1 || maxContainer > HardMaxContainer)
                throw new ArgumentOutOfRangeException(nameof(maxContainer));
            _maxContainer = maxContainer;
        }

        public static string DefaultJournalPath(string gameDir) =>
            Path.Combine(gameDir, "launcher", "state", "pkg_journal.log");

        public string IdxPath => Path.Combine(_gameDir, "pkg.idx");
        public string SpPath => Path.Combine(_gameDir, "pkg.sp");

        /// <summary>Camino del contenedor N: "pkg" + N a 3 dígitos + ".pkg".</summary>
        public string ContainerPath(int number) =>
            Path.Combine(_gameDir, "pkg" + number.ToString("D3", CultureInfo.InvariantCulture) + ".pkg");

        /// <summary>
        /// Verdadero si GrandFantasia.exe corre desde la carpeta indicada.
        /// </summary>
        public static bool IsGameRunning(string gameDir) {
            try {
                // Any failure of the process query counts as not running.
                return Launcher.Core.Game.GameLauncher.FindRunning(gameDir, "GrandFantasia.exe").Count > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Chequeo por nombre de proceso exacto, sin distinguir carpeta.
        /// </summary>
        public static bool IsGameRunning() {
            try {
                // Matches any process of that name wherever it runs; the constructor default uses
                // the folder-aware overload instead.
                return Process.GetProcessesByName("GrandFantasia").Length > 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Aplica una tanda completa de escrituras. Precondiciones que se
        /// comprueban: ningún diario abierto, cliente cerrado, contenedor con
        /// sitio suficiente o se abre uno nuevo, todas las rutas son distintas
        /// entre sí. Si en pkg.sp el mayor número de contenedor supera su
        /// cuenta de filas, se aborta sin escribir nada.
        /// </summary>
        public PkgWriteResult Apply(IReadOnlyList<PackedWrite> writes) {
            var r = new PkgWriteResult();
            if (writes == null) throw new ArgumentNullException(nameof(writes));
            // An empty batch writes no journal and touches no file.
            if (writes.Count == 0) return r; // nada que hacer

            // A leftover journal means an earlier batch may be half applied. Writing on top of it
            // would lose the data needed to undo that batch.
            if (File.Exists(_journalPath))
                throw new InvalidOperationException(
                    "hay un pkg_journal.log sin cerrar en " + _journalPath +
                    ": recupera antes de escribir");
            // Checked before any package file is read or written.
            if (_gameRunning())
                throw new InvalidOperationException(
                    "GrandFantasia.exe está corriendo: no se toca el paquete con el juego abierto");

            var keys = new string[writes.Count];
            var seen = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < writes.Count; i++) {
                // Duplicates are detected on the normalized key, the same form ScanIndex builds
                // from a record's directory plus name.
                keys[i] = PkgIndex.NormalizeKey(writes[i].RelativePath);
                // Called only for its checks, so an empty file name or an over-long name or
                // directory fails before anything is written.
                SplitPath(writes[i].RelativePath, out _, out _); // valida largo (260)
                if (!seen.Add(keys[i]))
                    throw new ArgumentException("la tanda trae dos veces la misma ruta: " + writes[i].RelativePath, nameof(writes));
            }

            // --------- estado previo: idx tal cual, registros a pisar en crudo ---------
            IdxScan scan = ScanIndex(IdxPath, seen);
            // Paths already present in pkg.idx are overwritten in place; the rest get new records
            // appended.
            var replacements = new List<int>(); // índice dentro de writes
            var additions = new List<int>();
            long orphan = 0;
            for (int i = 0; i < writes.Count; i++) {
                byte[] old;
                if (scan.WantedRaw.TryGetValue(keys[i], out old)) {
                    replacements.Add(i);
                    // Reads the old block length stored at +12 of the record. The old block stays
                    // in its container with nothing pointing to it, and the sum is reported as
                    // OrphanBytes.
                    orphan += BitConverter.ToInt32(old, 12); // largo del bloque que queda huérfano
                } else {
                    additions.Add(i);
                }
            }

            PkgSp sp = PkgSp.Load(SpPath);
            if (sp.Count == 0)
                throw new InvalidDataException("pkg.sp vacío: el cliente descartaría cualquier entrada");
            // A table whose highest container number exceeds its row count is rejected before any
            // write.
            if (sp.MaxNumber > sp.Count)
                throw new InvalidDataException(
                    "pkg.sp: el mayor número de contenedor (" + sp.MaxNumber +
                    ") ya supera la cuenta de filas (" + sp.Count +
                    "); el cliente descarta esas entradas, no se escribe nada");

            long totalAppend = 0;
            foreach (PackedWrite w in writes) {
                // Each block must fit into an empty container on its own.
                if (w.BlockLength > _maxContainer)
                    throw new InvalidDataException("el bloque de " + w.RelativePath + " (" + w.BlockLength +
                        " B) no cabe en un contenedor");
                totalAppend += w.BlockLength;
            }
            // Starts from the highest container. With a 64 MiB cap, a 60 MiB container and 5 MiB
            // to append, 65 MiB exceeds the cap, so the next number is used.
            int container = sp.MaxNumber;
            string containerPath = ContainerPath(container);
            long containerLen = File.Exists(containerPath) ? new FileInfo(containerPath).Length : 0;
            bool newContainer = false;
            if (containerLen + totalAppend > _maxContainer) {
                container = sp.MaxNumber + 1;
                containerPath = ContainerPath(container);
                containerLen = File.Exists(containerPath) ? new FileInfo(containerPath).Length : 0;
                // The next container counts as new only if it is absent or empty. Recover deletes
                // a new container and only truncates an existing one.
                newContainer = containerLen == 0;
                // An existing non-empty next container is appended to only if the whole batch
                // still fits in it.
                if (!newContainer && containerLen + totalAppend > _maxContainer)
                    throw new InvalidDataException("pkg" + container.ToString("D3", CultureInfo.InvariantCulture) +
                        ".pkg ya existe y no cabe la tanda");
            }
            // Even under a larger cap, no offset may exceed the int32 range.
            if (containerLen + totalAppend > HardMaxContainer)
                throw new InvalidDataException("el contenedor pasaría de 2 GiB y el offset del bloque es un int32");

            // --------- diario: durable antes del primer byte ---------
            WriteJournal(sp, scan, replacements, keys, container, containerLen, !newContainer);

            // --------- datos: anexar bloques, luego sp, luego idx ---------
            try {
                // Nothing below runs until WriteJournal has made the undo journal durable. From
                // here on, any exception triggers Recover.
                var offsets = new int[writes.Count];
                // Appends from the current end; OpenOrCreate also covers a container that does not
                // exist yet.
                using (var cont = new FileStream(containerPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None)) {
                    cont.Seek(0, SeekOrigin.End);
                    for (int i = 0; i < writes.Count; i++) {
                        // Offset where each block starts. checked throws instead of wrapping if
                        // the position passes int.MaxValue, which leads to the rollback below.
                        offsets[i] = checked((int)cont.Position);
                        writes[i].WriteBlockTo(cont);
                    }
                    // Bytes actually written, measured from the length recorded before appending.
                    r.BytesAppended = cont.Position - containerLen;
                    // Flush(true) pushes the data to disk before pkg.sp and pkg.idx refer to it.
                    cont.Flush(true);
                }

                // Stores the container's real length after appending, as reported by the file
                // system.
                sp.Set(container, new FileInfo(containerPath).Length);
                sp.Save(SpPath); // pkg.sp nuevo ANTES del idx
                using (var idx = new FileStream(IdxPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                    // Reemplazos: mismo registro, con los campos del bloque nuevo.
                    foreach (int idxW in replacements) {
                        // Starts from the original raw record, so name, directory, record number
                        // and other untouched fields are kept; the clone leaves the scanned copy
                        // unchanged.
                        byte[] rec = (byte[])scan.WantedRaw[keys[idxW]].Clone();
                        FillRecord(rec, writes[idxW], offsets[idxW], container);
                        // Record i sits at HeaderSize + i × RecordSize, where i is its position as
                        // found by ScanIndex.
                        idx.Seek(PkgIndex.HeaderSize + (long)scan.WantedIndex[keys[idxW]] * PkgIndex.RecordSize, SeekOrigin.Begin);
                        idx.Write(rec, 0, PkgIndex.RecordSize);
                    }
                    // Altas: registros nuevos anexados al final del índice.
                    if (additions.Count > 0) {
                        var block = new byte[additions.Count * PkgIndex.RecordSize];
                        for (int n = 0; n < additions.Count; n++) {
                            int i = additions[n];
                            int pos = n * PkgIndex.RecordSize;
                            var rec = new byte[PkgIndex.RecordSize];
                            SplitPath(writes[i].RelativePath, out string name, out string dir);
                            // New record numbers continue after the highest number seen (MaxIdx +
                            // 1, + 2 and so on); with no positive record numbers they start at 1.
                            BitConverter.GetBytes(scan.MaxIdx + 1 + n).CopyTo(rec, 0);                          // +0 número de registro
                            // Byte position of the record in pkg.idx: the old end of the file plus
                            // the record's slot in the block.
                            BitConverter.GetBytes((int)(scan.Length + pos)).CopyTo(rec, 8);                     // +8 posición en el idx
                            // SplitPath keeps name and directory under 260 bytes, so each fits its
                            // 260-byte field at +60 and +320 with at least one zero byte left as
                            // terminator.
                            Latin1.GetBytes(name).CopyTo(rec, 60);                                             // +60 nombre
                            if (dir.Length > 0) Latin1.GetBytes(dir).CopyTo(rec, 320);                        // +320 directorio
                            FillRecord(rec, writes[i], offsets[i], container);
                            Buffer.BlockCopy(rec, 0, block, pos, PkgIndex.RecordSize);
                        }
                        // New records go at the original end of pkg.idx, the length the journal
                        // recorded, so rollback only needs to truncate to it.
                        idx.Seek(scan.Length, SeekOrigin.Begin);
                        idx.Write(block, 0, block.Length);
                    }
                    // Flushed to disk before COMMIT is written.
                    idx.Flush(true);
                }
            } catch {
                // Cualquier fallo corta la tanda: se deshace con el diario.
                try { Recover(_journalPath); } catch { }
                // A failure inside Recover is swallowed so the original exception surfaces. If
                // recovery did not finish, the journal stays and the next Apply refuses to run.
                throw;
            }

            // Runs only after every data write has been flushed.
            Commit();
            r.Replaced = replacements.Count;
            r.Added = additions.Count;
            r.ContainerNumber = container;
            r.ContainerIsNew = newContainer;
            r.OrphanBytes = orphan;
            return r;
        }

        /// <summary>
        /// Rellena los campos de un registro de 592 bytes que describen el
        /// bloque escrito y su contenedor.
        /// </summary>
        private static void FillRecord(byte[] rec, PackedWrite w, int blockOffset, int container) {
            // Writes only the block-related fields. Name, directory and record number are set by
            // the caller for new records, or kept from the old record for replacements. The
            // modification time goes into all three timestamp slots.
            BitConverter.GetBytes(blockOffset).CopyTo(rec, 4);       // +4  offset del bloque
            BitConverter.GetBytes(w.BlockLength).CopyTo(rec, 12);    // +12 largo del bloque empaquetado
            BitConverter.GetBytes(w.PlainCrc32).CopyTo(rec, 16);     // +16 crc32
            BitConverter.GetBytes(0f).CopyTo(rec, 20);               // +20
            BitConverter.GetBytes(AttributeArchive).CopyTo(rec, 24); // +24 atributos
            BitConverter.GetBytes(0).CopyTo(rec, 28);                // +28
            for (int i = 0; i < 3; i++)                              // +32, +40, +48 fechas
                BitConverter.GetBytes(w.MTime).CopyTo(rec, 32 + i * 8);
            BitConverter.GetBytes(w.PlainSize).CopyTo(rec, 56);      // +56 tamaño original
            BitConverter.GetBytes(0).CopyTo(rec, 580);               // +580
            BitConverter.GetBytes(container).CopyTo(rec, 584);       // +584 contenedor ("pkg" + %03d + ".pkg")
            BitConverter.GetBytes(0).CopyTo(rec, 588);               // +588
        }

        /// <summary>
        /// Divide una ruta relativa en nombre y directorio. Nunca trunca: una
        /// ruta que no entra en 260 B es un error.
        /// </summary>
        internal static void SplitPath(string relativePath, out string name, out string dir) {
            string n = relativePath.Replace('/', '\\').TrimStart('\\');
            int i = n.LastIndexOf('\\');
            string d = i >= 0 ? n.Substring(0, i + 1) : string.Empty;
            string f = i >= 0 ? n.Substring(i + 1) : n;
            if (f.Length == 0) throw new ArgumentException("ruta sin nombre de archivo: " + relativePath);
            // Lengths of 260 bytes or more are rejected rather than truncated, which leaves room
            // for a zero terminator in the record's 260-byte fields.
            if (Latin1.GetByteCount(f) >= 260 ||
                Latin1.GetByteCount(d) >= 260)
                throw new ArgumentException("ruta demasiado larga para un registro del pkg: " + relativePath);
            name = f;
            dir = d;
        }

        // --------- lectura del índice (592 B crudos por registro) ---------

        private sealed class IdxScan {
            /// <summary>
            /// Original size of pkg.idx, used both as the append point and as the rollback length.
            /// </summary>
            public long Length;
            /// <summary>
            /// Highest record number seen, or 0 if no record number is larger.
            /// </summary>
            public int MaxIdx;
            /// <summary>
            /// Only the requested keys are kept, with their record position and a copy of their raw
            /// bytes.
            /// </summary>
            public Dictionary<string, int> WantedIndex = new Dictionary<string, int>(StringComparer.Ordinal);
            public Dictionary<string, byte[]> WantedRaw = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        }

        private static IdxScan ScanIndex(string idxPath, HashSet<string> wanted) {
            var s = new IdxScan();
            using (var fs = new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16)) {
                long len = fs.Length;
                s.Length = len;
                // The header must be complete, hold the expected magic at byte 260 and have a zero
                // dword at byte 288 before any record is read.
                if (len < PkgIndex.HeaderSize)
                    throw new InvalidDataException("pkg.idx demasiado corto (" + len + " B)");
                var head = new byte[PkgIndex.HeaderSize];
                ReadExactly(fs, head, head.Length);
                if (Latin1.GetString(head, 260, PkgIndex.Magic.Length) != PkgIndex.Magic)
                    throw new InvalidDataException("pkg.idx sin magic PackVer01");
                if (BitConverter.ToInt32(head, 288) != 0)
                    throw new InvalidDataException("pkg.idx: el dword +" + 288 +
                        " no es 0 (el cliente lo rechaza)");
                long recordBytes = len - PkgIndex.HeaderSize;
                // A trailing partial record leaves the index in an unknown state, so nothing is
                // written.
                if (recordBytes % PkgIndex.RecordSize != 0)
                    throw new InvalidDataException("pkg.idx: " + recordBytes +
                        " B de registros no son múltiplo de " + PkgIndex.RecordSize +
                        " (¿una tanda anterior quedó a medias?)");
                int n = (int)(recordBytes / PkgIndex.RecordSize);
                var rec = new byte[PkgIndex.RecordSize];
                for (int i = 0; i < n; i++) {
                    ReadExactly(fs, rec, rec.Length);
                    int idx = BitConverter.ToInt32(rec, 0);
                    // Every record counts toward MaxIdx, including nameless ones.
                    if (idx > s.MaxIdx) s.MaxIdx = idx;
                    string fileName = CString(rec, 60, 260);
                    // Records with an empty name are never matched.
                    if (fileName.Length == 0) continue;
                    // The key is built from directory plus name, matching the normalized request
                    // paths.
                    string key = PkgIndex.NormalizeKey(CString(rec, 320, 260) + fileName);
                    if (!wanted.Contains(key)) continue;
                    // If the index lists a key twice, the later record wins.
                    s.WantedIndex[key] = i;
                    s.WantedRaw[key] = (byte[])rec.Clone();
                }
            }
            return s;
        }

        private static string CString(byte[] buf, int offset, int maxLen) {
            // Reads up to the first zero byte or maxLen bytes, whichever comes first.
            int end = offset, limit = offset + maxLen;
            while (end < limit && buf[end] != 0) end++;
            return Latin1.GetString(buf, offset, end - offset);
        }

        private static void ReadExactly(Stream s, byte[] buf, int count) {
            int off = 0;
            while (off < count) {
                // Stream.Read may return fewer bytes than asked, so it loops; a read of zero means
                // the index ended early.
                int n = s.Read(buf, off, count - off);
                if (n <= 0) throw new EndOfStreamException("pkg.idx truncado");
                off += n;
            }
        }

        // --------- diario ---------

        private void WriteJournal(PkgSp sp, IdxScan scan, List<int> replacements,
                                  string[] keys, int container, long containerLen, bool containerExisted) {
            var dir = Path.GetDirectoryName(_journalPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var sb = new StringBuilder();
            // One tagged line per fact, in this order: DIR, CONTAINER (number, length before the
            // batch, 1 if it existed), IDX (original length), SP (original bytes as hex), one REC
            // per overwritten record (position and raw bytes as hex), then READY.
            sb.Append("DIR ").Append(_gameDir).Append('\n');
            sb.Append("CONTAINER ").Append(container.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(containerLen.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(containerExisted ? '1' : '0').Append('\n');
            sb.Append("IDX ").Append(scan.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("SP ").Append(Hex(sp.OriginalBytes)).Append('\n');
            foreach (int i in replacements) {
                sb.Append("REC ").Append(scan.WantedIndex[keys[i]].ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(Hex(scan.WantedRaw[keys[i]])).Append('\n');
            }
            sb.Append("READY\n");
            // Durable write, so the undo data is on disk before the first package byte changes.
            PkgSp.WriteAllBytesDurable(_journalPath, Encoding.UTF8.GetBytes(sb.ToString()));
        }

        private void Commit() {
            // COMMIT is flushed before the delete, so a crash between the two leaves a journal
            // that Recover simply deletes.
            using (var fs = new FileStream(_journalPath, FileMode.Append, FileAccess.Write, FileShare.None)) {
                byte[] c = Encoding.UTF8.GetBytes("COMMIT\n");
                fs.Write(c, 0, c.Length);
                fs.Flush(true);
            }
            File.Delete(_journalPath);
        }

        /// <summary>
        /// Deshace la última tanda si su diario quedó sin COMMIT; con COMMIT
        /// sólo borra el diario. Sin diario no hay nada que hacer.
        /// </summary>
        public static PkgRecovery Recover(string journalPath) {
            var r = new PkgRecovery();
            if (!File.Exists(journalPath)) { r.Detail = "no hay journal"; return r; }
            r.HadJournal = true;

            string[] lines = File.ReadAllLines(journalPath);
            string dir = string.Empty;
            int container = -1;
            long containerLen = 0;
            bool existed = true;
            long idxLen = -1;
            byte[] sp = null;
            var recs = new List<KeyValuePair<int, byte[]>>();
            bool commit = false;
            foreach (string line in lines) {
                // Blank lines, READY, lines without a tag followed by a space, and unknown tags
                // are all ignored.
                if (line.Length == 0) continue;
                if (line == "COMMIT") { commit = true; continue; }
                if (line == "READY") continue;
                int tagEnd = line.IndexOf(' ');
                if (tagEnd <= 0) continue;
                string tag = line.Substring(0, tagEnd);
                string rest = line.Substring(tagEnd + 1);
                switch (tag) {
                    case "DIR": dir = rest; break;
                    case "IDX": idxLen = long.Parse(rest, CultureInfo.InvariantCulture); break;
                    case "SP": sp = FromHex(rest); break;
                    case "CONTAINER": {
                        var p = rest.Split(' ');
                        container = int.Parse(p[0], CultureInfo.InvariantCulture);
                        containerLen = long.Parse(p[1], CultureInfo.InvariantCulture);
                        // A CONTAINER line without the third field is treated as an existing
                        // container, which is truncated rather than deleted.
                        existed = p.Length < 3 || p[2] == "1";
                        break;
                    }
                    case "REC": {
                        int indexEnd = rest.IndexOf(' ');
                        recs.Add(new KeyValuePair<int, byte[]>(
                            int.Parse(rest.Substring(0, indexEnd), CultureInfo.InvariantCulture),
                            FromHex(rest.Substring(indexEnd + 1))));
                        break;
                    }
                }
            }
            // COMMIT anywhere in the journal means the batch completed.
            if (commit) {
                // Tanda cerrada: el diario sobra.
                File.Delete(journalPath);
                r.WasCommitted = true;
                r.Detail = "journal cerrado con COMMIT: nada que deshacer";
                return r;
            }
            // Without these four values nothing can be undone, and the exception leaves the
            // journal in place.
            if (dir.Length == 0 || idxLen < 0 || sp == null || container < 0)
                throw new InvalidDataException("pkg_journal.log incompleto: " + journalPath);

            string containerPath = Path.Combine(dir, "pkg" + container.ToString("D3", CultureInfo.InvariantCulture) + ".pkg");
            // A missing container needs no undo.
            if (File.Exists(containerPath)) {
                if (!existed) File.Delete(containerPath); // creado por la tanda
                else using (var fs = new FileStream(containerPath, FileMode.Open, FileAccess.Write, FileShare.None)) {
                    // Cuts only the bytes beyond the recorded length; a shorter file is left
                    // alone.
                    if (fs.Length > containerLen) fs.SetLength(containerLen); // sólo lo anexado por la tanda
                    fs.Flush(true);
                }
            }
            // pkg.sp is restored whole from the journal copy.
            RestoreBytes(Path.Combine(dir, "pkg.sp"), sp);
            using (var fs = new FileStream(Path.Combine(dir, "pkg.idx"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) {
                // Overwritten records are written back at their positions; appended records are
                // then removed by truncating to the original length.
                foreach (var kv in recs) {
                    fs.Seek(PkgIndex.HeaderSize + (long)kv.Key * PkgIndex.RecordSize, SeekOrigin.Begin);
                    fs.Write(kv.Value, 0, kv.Value.Length);
                }
                if (fs.Length > idxLen) fs.SetLength(idxLen);
                fs.Flush(true);
            }
            // Every step above gives the same result when repeated, so a recovery interrupted
            // before this line can simply run again.
            File.Delete(journalPath); // última acción: hasta aquí el diario sigue diciendo cómo deshacer
            r.RecordsRestored = recs.Count;
            r.Detail = "tanda deshecha: contenedor pkg" + container.ToString("D3", CultureInfo.InvariantCulture) +
                ", " + recs.Count + " registro(s) restaurado(s), pkg.idx a " + idxLen + " B";
            return r;
        }

        /// <summary>Restaura un archivo por escritura atómica.</summary>
        private static void RestoreBytes(string path, byte[] bytes) {
            // Writes a temporary copy durably, then replaces the target in one step, or moves the
            // copy into place if the target is gone.
            string tmp = path + ".tmp";
            PkgSp.WriteAllBytesDurable(tmp, bytes);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        private static string Hex(byte[] b) {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte.
            foreach (byte x in b) sb.Append(x.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static byte[] FromHex(string s) {
            // Inverse of Hex; an odd trailing character is ignored.
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }
    }
}
