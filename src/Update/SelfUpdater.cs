using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Config;
using Launcher.Core.Diag;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update
{
    /// <summary>
    /// Self-update del launcher.
    /// <list type="bullet">
    /// <item><c>Launcher.exe</c>: descarga e inflado bzip2 a <c>tmp/Launcher.exe.new</c>;
    ///       validación de tamaño y CRC32 contra el manifest, cabecera PE (MZ + PE, máquina
    ///       x86/x64, bit IMAGE_FILE_EXECUTABLE_IMAGE, magic opcional 32/64) y version info
    ///       con <c>InternalName == "UpgradeClient ES"</c>; si el launcher que se sustituye está
    ///       firmado (Authenticode), el nuevo debe llevar una firma válida del mismo certificado
    ///       (<see cref="AuthenticodeSigner"/>); después se coloca moviendo el exe
    ///       anterior y se preparan los argumentos de relanzamiento
    ///       (<see cref="BuildRelaunchArguments"/>).</item>
    /// <item><c>WebView2Loader.dll</c>: se descarga a <c>tmp/WebView2Loader.dll.new</c> y se
    ///       aplica con el esquema renombrar-a-.old (<see cref="ApplyLoaderFile"/>).</item>
    /// <item>control de reintentos/estado: <c>selfupdate.json</c>.</item></list>
    /// </summary>
    public sealed class SelfUpdater
    {
        public const string ExeKey = "launcher.exe";
        public const string LoaderKey = "webview2loader.dll";
        /// <summary>
        /// Argumento interno que lleva el identificador de proceso del Launcher.exe anterior
        /// al relanzar.
        /// </summary>
        public const string RebornParentArg = "--reborn-parent";
        /// <summary>
        /// Marca la pasada que viene de un relanzamiento tras actualizar el exe: en ella el
        /// exe no se vuelve a actualizar.
        /// </summary>
        public const string NoRebornArg = "-noreborn";

        private readonly HttpDownloader _http;
        private readonly PatchChannel _channel;
        private readonly ClientPaths _paths;
        private readonly AppliedManifest _applied;
        private readonly Log _log;

        public SelfUpdater(HttpDownloader http, PatchChannel channel, ClientPaths paths,
            AppliedManifest applied, Log log = null)
        {
            _http = http;
            _channel = channel;
            _paths = paths;
            _applied = applied;
            _log = log;
        }

        /// <summary>Busca una entrada del plan de self-update por su key.</summary>
        public static PlanItem Find(IEnumerable<PlanItem> selfUpdates, string key)
        {
            // Returns the first entry whose key matches exactly, using an ordinal, case-sensitive
            // comparison. Returns null if none match.
            foreach (PlanItem it in selfUpdates)
                if (it.Entry.Key == key) return it;
            return null;
        }

        /// <summary>
        /// Ejecuta el self-update del lote (<paramref name="selfUpdates"/>) según
        /// <paramref name="opt"/>. Nunca lanza por problemas de red/validación: eso es
        /// <c>Failed</c> con el mensaje preparado.
        /// </summary>
        public async Task<SelfUpdateOutcome> RunAsync(IReadOnlyList<PlanItem> selfUpdates,
            SelfUpdateOptions opt, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            var outcome = new SelfUpdateOutcome { Kind = SelfUpdateOutcomeKind.NotNeeded };
            PlanItem exeItem = Find(selfUpdates, ExeKey);
            PlanItem loaderItem = Find(selfUpdates, LoaderKey);
            outcome.ExeEntry = exeItem == null ? null : exeItem.Entry;
            outcome.LoaderEntry = loaderItem == null ? null : loaderItem.Entry;
            // Kind stays NotNeeded here, and ExeEntry/LoaderEntry are still filled so the caller
            // can report what the channel holds.
            if (exeItem == null && loaderItem == null) return outcome; // not_needed

            string exePath = opt.ExePath ?? _paths.LauncherExeFile;
            Directory.CreateDirectory(_paths.TmpDir);
            Directory.CreateDirectory(_paths.StateDir);

            // ---------- 1) WebView2Loader.dll (renombrar .old / lazy) ----------
            if (loaderItem != null && opt.AllowLoader)
            {
                try
                {
                    LoaderResult lr = await ApplyLoaderAsync(loaderItem.Entry, opt.DryRun, progress, ct)
                        .ConfigureAwait(false);
                    outcome.LoaderUpdated = lr.Applied;
                    outcome.LoaderOldLeft = lr.OldLeft;
                    if (lr.Error != null)
                    {
                        outcome.Error = "loader: " + lr.Error;
                        if (_log != null) _log.Warn("self-update loader: " + lr.Error);
                    }
                    else if (lr.Applied)
                    {
                        outcome.Kind = SelfUpdateOutcomeKind.LoaderApplied;
                        outcome.Message = "WebView2Loader.dll actualizado" +
                                          (lr.OldLeft ? " (el anterior queda como .old hasta el próximo arranque)" : string.Empty);
                        if (_log != null) _log.Info("self-update: " + outcome.Message);
                    }
                    else if (opt.DryRun && lr.Verified)
                    {
                        outcome.Kind = SelfUpdateOutcomeKind.DryRunOk;
                        outcome.Message = "loader verificado (dry-run)";
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    outcome.Error = "loader: " + Log.Describe(ex);
                    if (_log != null) _log.Error("self-update loader", ex);
                }
            }

            // ---------- 2) Launcher.exe (descarga + validación + relanzamiento) ----------
            if (exeItem == null || !opt.AllowExe)
            {
                if (exeItem != null && !opt.AllowExe)
                {
                    outcome.Kind = SelfUpdateOutcomeKind.Deferred;
                    outcome.Message = "self-update del exe deshabilitado en este modo";
                }
                else if (outcome.Kind == SelfUpdateOutcomeKind.NotNeeded && outcome.Error != null)
                    outcome.Kind = SelfUpdateOutcomeKind.Failed;
                return outcome;
            }

            ManifestEntry exeEntry = exeItem.Entry;

            // Pasada que viene de un relanzamiento (-noreborn): el exe no se toca aquí; se
            // instalará en la siguiente apertura del launcher.
            if (opt.NoReborn && !opt.DryRun)
            {
                outcome.Kind = SelfUpdateOutcomeKind.Deferred;
                outcome.Message = "hay un launcher nuevo en el canal (crc " +
                    exeEntry.Crc32 + ", " + UpdatePlan.FormatBytes(exeEntry.Size) + ") pero esta pasada viene de un relanzamiento (-noreborn): se instalará al abrir el launcher de nuevo";
                if (_log != null) _log.Warn("self-update: " + outcome.Message);
                return outcome;
            }

            SelfUpdateState state = SelfUpdateState.Load(_paths.SelfUpdateStateFile);
            // The block applies per CRC, so a new build on the channel starts counting again. Dry
            // runs ignore the counter.
            if (!opt.DryRun && state.IsBlocked(exeEntry.Crc32, opt.MaxAttempts))
            {
                outcome.Kind = SelfUpdateOutcomeKind.Blocked;
                outcome.Attempt = state.Attempts;
                outcome.Message = "el self-update a este launcher (crc " + exeEntry.Crc32 +
                    ") ya se intentó " + state.Attempts + " veces sin quedar aplicado (último: " +
                    (state.LastResult ?? "?") + " " + state.LastAttemptUtc +
                    "): no se reintenta automáticamente; descarga el launcher desde la web";
                if (_log != null) _log.Warn("self-update: " + outcome.Message);
                return outcome;
            }

            if (!opt.DryRun)
            {
                // The attempt is counted and saved before downloading, so a crash or kill during
                // the swap still counts towards the block.
                outcome.Attempt = state.NoteAttempt(exeEntry.Crc32, ConfigLoadResult.LauncherVersion);
                try { state.Save(_paths.SelfUpdateStateFile); }
                catch (Exception e) { if (_log != null) _log.Warn("selfupdate.json: " + e.Message); }
            }

            string newPath = Path.Combine(_paths.TmpDir, "Launcher.exe.new");
            string bz2Path = Path.Combine(_paths.TmpDir, "Launcher.exe.bz2");
            try
            {
                ExeValidation v = await DownloadAndVerifyExeAsync(exeEntry, bz2Path, newPath, exePath, progress, ct)
                    .ConfigureAwait(false);
                if (!v.Ok)
                {
                    outcome.Kind = SelfUpdateOutcomeKind.Failed;
                    outcome.Error = v.Reason;
                    outcome.Message = "launcher descargado RECHAZADO: " + v.Reason;
                    if (_log != null) _log.Error("self-update: " + outcome.Message);
                    TryDelete(newPath);
                    Persist(state, "rejected: " + v.Reason, opt.DryRun);
                    return outcome;
                }
                if (_log != null) _log.Info("self-update: Launcher.exe descargado y verificado (" + v + ")");

                if (opt.DryRun)
                {
                    outcome.Kind = SelfUpdateOutcomeKind.DryRunOk;
                    outcome.Message = "Launcher.exe verificado (dry-run): " + v;
                    TryDelete(newPath);
                    return outcome;
                }

                // The pid is taken before the swap, because the relaunched exe receives it as
                // --reborn-parent.
                int ourPid = Process.GetCurrentProcess().Id;
                // El exe anterior pasa a _Launcher.exe si el nuevo es nuestro; si no, a tmp.
                string previousTarget = v.IsOurs
                    ? _paths.RebornExeFile
                    : Path.Combine(_paths.TmpDir, "Launcher.exe.old");
                SwapExecutable(exePath, newPath, previousTarget, _log);
                outcome.ExeUpdated = true;
                // The exe is recorded as applied only after a successful swap.
                RecordApplied(exeEntry);
                Persist(state, "applied", opt.DryRun);

                bool foreignTarget = !v.IsOurs;

                if (opt.PrepareRelaunch)
                {
                    string args = BuildRelaunchArguments(opt.OriginalArgs, ourPid, foreignTarget);
                    outcome.Relaunch = new RelaunchInfo(exePath, args, _paths.GameDir, ourPid);
                    outcome.Kind = SelfUpdateOutcomeKind.ExeApplied;
                    outcome.Message = "Launcher.exe actualizado (" + (v.FileVersion ?? "?") + "): reiniciando";
                }
                else
                {
                    // Sin relanzamiento pedido: se actualiza y se sigue.
                    outcome.Kind = SelfUpdateOutcomeKind.ExeAppliedNoRelaunch;
                    outcome.Message = "Launcher.exe actualizado (" + (v.FileVersion ?? "?") +
                        "): reinicia el launcher para usarlo";
                }
                if (_log != null) _log.Info("self-update: " + outcome.Message + (outcome.Relaunch != null ? " → " + outcome.Relaunch : string.Empty));
                return outcome;
            }
            catch (OperationCanceledException)
            {
                // Cancellation removes the .new, the .bz2 and its ".part" sibling, records
                // "cancelled" so the counted attempt has a result, and then rethrows.
                TryDelete(newPath);
                TryDelete(bz2Path);
                TryDelete(bz2Path + ".part");
                Persist(state, "cancelled", opt.DryRun);
                throw;
            }
            catch (DownloadException dex)
            {
                outcome.Kind = SelfUpdateOutcomeKind.Failed;
                outcome.Error = "descarga: " + dex.Message;
                outcome.Message = "no se pudo descargar el launcher nuevo: " + dex.Message;
                if (_log != null) _log.Error("self-update: " + outcome.Message);
                Persist(state, "download failed", opt.DryRun);
                return outcome;
            }
            catch (Exception ex)
            {
                outcome.Kind = SelfUpdateOutcomeKind.Failed;
                outcome.Error = Log.Describe(ex);
                outcome.Message = "self-update falló: " + ex.Message;
                if (_log != null) _log.Error("self-update", ex);
                // Removes a .new left behind when SwapExecutable fails after the old exe was
                // restored.
                TryDelete(newPath);
                Persist(state, "failed: " + ex.Message, opt.DryRun);
                return outcome;
            }
        }

        private void RecordApplied(ManifestEntry e)
        {
            // Without a baseline the applied manifest is not written at all. Save errors are only
            // logged, because the files are already in place.
            if (_applied == null || !_applied.HasBaseline) return;
            try
            {
                _applied.Set(e);
                _applied.Save();
            }
            catch (Exception ex)
            {
                if (_log != null) _log.Warn("applied tras self-update: " + ex.Message);
            }
        }

        private void Persist(SelfUpdateState state, string result, bool dryRun)
        {
            // Dry runs never write selfupdate.json. Save errors are swallowed because the attempt
            // was already persisted before the download.
            if (dryRun) return;
            state.LastResult = result;
            try { state.Save(_paths.SelfUpdateStateFile); }
            catch { }
        }

        /// <summary>
        /// Descarga el .bz2 al tmp del destino, lo infla a <paramref name="newPath"/>,
        /// verifica tamaño+CRC contra el manifest y valida la cabecera PE + version info y la firma
        /// frente a la de <paramref name="exePath"/>.
        /// El .bz2 se borra siempre; el .new se deja (caller decide su suerte).
        /// </summary>
        private async Task<ExeValidation> DownloadAndVerifyExeAsync(ManifestEntry e, string bz2Path,
            string newPath, string exePath, IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // A stale .new from an earlier run must not be picked up if extraction fails.
            TryDelete(newPath);
            var sw = Stopwatch.StartNew();
            var sp = new SyncProgress<DownloadProgress>(p =>
            {
                if (progress != null)
                    progress.Report(new UpdateProgress
                    {
                        Phase = UpdatePhase.SelfUpdate,
                        CurrentFile = e.Path,
                        FilesDone = 0,
                        FilesTotal = 1,
                        BytesDone = (long)((p.Fraction ?? 0) * e.Size),
                        BytesTotal = e.Size,
                        BytesPerSecond = p.BytesPerSecond,
                        Eta = p.Eta,
                        Active = 1
                    });
            });
            await _http.DownloadToFileAsync(mirror => _channel.BuildFileUrl(mirror, e.Path), bz2Path,
                null, sp, ct).ConfigureAwait(false);

            long produced;
            uint crc;
            try { ExtractBz2(bz2Path, newPath, out produced, out crc); }
            catch (Exception ex)
            {
                TryDelete(bz2Path);
                return new ExeValidation { Ok = false, Reason = "bunzip2: " + ex.Message };
            }
            TryDelete(bz2Path);
            if (progress != null)
                progress.Report(new UpdateProgress
                {
                    Phase = UpdatePhase.SelfUpdate,
                    CurrentFile = e.Path,
                    FilesDone = 1,
                    FilesTotal = 1,
                    BytesDone = e.Size,
                    BytesTotal = e.Size
                });
            if (_log != null) _log.Info("self-update: descargado " + e.Path + " " + produced + " B en " +
                sw.Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s");

            // The .new is returned in place: the caller deletes it on rejection or dry run, or
            // moves it in SwapExecutable.
            return ValidateExecutable(newPath, e.Size, e.Crc32, exePath);
        }

        /// <summary>
        /// Validación obligatoria del .new: tamaño, CRC32, cabecera PE, version info con
        /// <c>InternalName == "UpgradeClient ES"</c> y, si <paramref name="currentExe"/> (el launcher
        /// que se sustituye) está firmado, una firma Authenticode válida del mismo certificado.
        /// Pública y sin efectos.
        /// </summary>
        public static ExeValidation ValidateExecutable(string path, long expectedSize, uint expectedCrc, string currentExe = null)
        {
            var v = new ExeValidation();
            try
            {
                // Checks go from cheapest to most expensive, and the first failure wins. This
                // method never throws; Ok stays false unless every check passes.
                if (!File.Exists(path)) { v.Reason = "archivo ausente"; return v; }
                long size = new FileInfo(path).Length;
                if (size != expectedSize) { v.Reason = "tamaño " + size + " ≠ manifest " + expectedSize; return v; }
                // The CRC is recomputed from disk rather than taken from ExtractBz2, so this also
                // works for a file validated on its own.
                uint crc = Crc32Util.ComputeFile(path);
                if (crc != expectedCrc) { v.Reason = "crc " + crc + " ≠ manifest " + expectedCrc; return v; }

                string peReason;
                if (!IsValidPe(path, out peReason)) { v.Reason = "no es un ejecutable PE válido (" + peReason + ")"; return v; }

                FileVersionInfo fvi;
                try { fvi = FileVersionInfo.GetVersionInfo(path); }
                catch (Exception ex) { v.Reason = "sin recurso de versión legible: " + ex.Message; return v; }
                v.InternalName = fvi.InternalName;
                v.FileVersion = fvi.FileVersion;
                v.ProductName = fvi.ProductName;
                // InternalName is trimmed and compared ordinally, so the case must match exactly.
                if (!string.Equals((fvi.InternalName ?? string.Empty).Trim(), "UpgradeClient ES", StringComparison.Ordinal))
                {
                    v.Reason = "InternalName \"" + (fvi.InternalName ?? string.Empty) + "\" ≠ \"UpgradeClient ES\"";
                    return v;
                }
                // El CRC y el nombre vienen del mismo canal que el exe: solo la firma del launcher
                // instalado dice quién lo publica.
                string signer = currentExe != null && File.Exists(currentExe) ? AuthenticodeSigner(currentExe) : null;
                if (signer != null)
                {
                    string newSigner = AuthenticodeSigner(path);
                    // The thumbprints are compared as strings, so an unsigned new exe (null) never
                    // matches a signed current one.
                    if (newSigner != signer) { v.Reason = "firma Authenticode " + (newSigner ?? "ausente") + " ≠ la del launcher actual " + signer; return v; }
                }
                v.Ok = true;
                return v;
            }
            catch (Exception ex)
            {
                v.Reason = "validación: " + ex.Message;
                return v;
            }
        }

        /// <summary>
        /// Huella del certificado que firma (Authenticode) el PE <paramref name="path"/>, o null si
        /// no es un PE o no lleva firma. Lanza si la firma PKCS#7 no se sostiene o si el resumen que
        /// firma no es el del fichero (todo salvo el checksum, la entrada del directorio de
        /// seguridad y la tabla de certificados, que va al final).
        /// </summary>
        public static string AuthenticodeSigner(string path)
        {
            byte[] d = File.ReadAllBytes(path);
            // Returns null for anything that is not MZ or has an empty security directory, so an
            // unsigned launcher and a non-PE file look the same to the caller. The offsets below
            // are read straight from the bytes with no range checks, so a truncated header
            // surfaces as an exception.
            if (d.Length < 0x40 || d[0] != 'M' || d[1] != 'Z') return null;
            int pe = BitConverter.ToInt32(d, 0x3C);
            // The checksum field sits 64 bytes into the optional header, which starts 24 bytes
            // after the PE signature. For example, with pe = 0x80 it is at 216.
            int checksum = pe + 24 + 64;
            // The security directory entry is at optional header offset 128 for PE32 and 144 for
            // PE32+ (magic 0x020B). With pe = 0x80 and PE32 it is at 280; its first 4 bytes are
            // the table's file offset.
            int dir = pe + 24 + (BitConverter.ToUInt16(d, pe + 24) == 0x020B ? 144 : 128); // IMAGE_DIRECTORY_ENTRY_SECURITY
            int table = BitConverter.ToInt32(d, dir);
            if (table == 0) return null;
            // WIN_CERTIFICATE: dwLength, wRevision, wCertificateType y el PKCS#7.
            var pkcs7 = new byte[BitConverter.ToInt32(d, table) - 8];
            Array.Copy(d, table + 8, pkcs7, 0, pkcs7.Length);
            var cms = new SignedCms();
            cms.Decode(pkcs7);
            // With true, only the signature over the signed content is verified; no certificate
            // chain or revocation is checked. The file-hash comparison below is what ties the
            // signature to this file.
            cms.CheckSignature(true);
            SignerInfo si = cms.SignerInfos[0];
            using (HashAlgorithm h = HashAlgorithm.Create(si.DigestAlgorithm.FriendlyName))
            {
                // The Authenticode hash skips the 4-byte checksum and the 8-byte security entry,
                // and stops at the certificate table. With pe = 0x80 (PE32) the hashed ranges are
                // [0,216), [220,280) and [288,table). This assumes the table is the last thing in
                // the file.
                h.TransformBlock(d, 0, checksum, null, 0);
                h.TransformBlock(d, checksum + 4, dir - checksum - 4, null, 0);
                h.TransformFinalBlock(d, dir + 8, table - dir - 8);
                // SpcIndirectDataContent termina con el resumen del fichero.
                byte[] content = cms.ContentInfo.Content;
                // Only the trailing Hash.Length bytes of the signed content are compared, because
                // the digest is the last field of SpcIndirectDataContent.
                for (int i = 0; i < h.Hash.Length; i++)
                    if (content[content.Length - h.Hash.Length + i] != h.Hash[i])
                        throw new CryptographicException("la firma Authenticode no corresponde al contenido");
            }
            // The thumbprint is the identity that ValidateExecutable compares between the
            // installed exe and the new one.
            return si.Certificate.Thumbprint;
        }

        /// <summary>Comprueba MZ + cabecera PE (x86/x64, bit executable image) + magic opcional.</summary>
        public static bool IsValidPe(string path, out string reason)
        {
            reason = string.Empty;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    // 0x5A bytes is enough to hold the MZ header plus e_lfanew at 0x3C.
                    if (fs.Length < 0x5A) { reason = "demasiado pequeño"; return false; }
                    if (br.ReadUInt16() != 0x5A4D) { reason = "sin firma MZ"; return false; } // MZ
                    fs.Position = 0x3C;
                    uint lfanew = br.ReadUInt32();
                    // The bound lfanew + 24 + 2 keeps the optional header magic, read at lfanew +
                    // 24, inside the file. For example, lfanew = 0x80 needs at least 154 bytes.
                    if (lfanew < 0x40 || (ulong)lfanew + 24 + 2 > (ulong)fs.Length) { reason = "e_lfanew fuera de rango"; return false; }
                    fs.Position = lfanew;
                    if (br.ReadUInt32() != 0x00004550) { reason = "sin firma PE"; return false; } // PE\0\0
                    ushort machine = br.ReadUInt16();
                    if (machine != 0x014C && machine != 0x8664)
                    { reason = "máquina 0x" + machine.ToString("X4") + " no soportada"; return false; }
                    // Characteristics is the last COFF field, at lfanew + 22, so the next
                    // ReadUInt16 lands on the optional header magic at lfanew + 24.
                    fs.Position = lfanew + 4 + 18; // Characteristics (COFF)
                    ushort characteristics = br.ReadUInt16();
                    const ushort ImageFileExecutableImage = 0x0002, ImageFileDll = 0x2000;
                    if ((characteristics & ImageFileExecutableImage) == 0) { reason = "sin IMAGE_FILE_EXECUTABLE_IMAGE"; return false; }
                    if ((characteristics & ImageFileDll) != 0) { reason = "es una DLL"; return false; }
                    ushort magic = br.ReadUInt16(); // Optional header magic
                    if (magic != 0x010B && magic != 0x020B) { reason = "Optional header magic 0x" + magic.ToString("X") + " inválido"; return false; }
                    return true;
                }
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }

        /// <summary>
        /// Coloca el exe nuevo: el exe anterior (si existe) se MUEVE a
        /// <paramref name="rebornPath"/> y el .new pasa a ser el exe. Si falla la colocación,
        /// se intenta devolver el anterior a su sitio.
        /// </summary>
        public static void SwapExecutable(string exePath, string newPath, string rebornPath, Log log = null)
        {
            if (!File.Exists(newPath)) throw new FileNotFoundException("no existe el launcher nuevo", newPath);
            // El nombre del "anterior" debe quedar libre antes de mover el exe.
            if (File.Exists(rebornPath))
            {
                try
                {
                    File.SetAttributes(rebornPath, FileAttributes.Normal);
                    File.Delete(rebornPath);
                }
                catch (Exception e)
                {
                    throw new IOException("no se pudo quitar el _Launcher.exe anterior (¿otro launcher abierto?): " + e.Message, e);
                }
            }
            bool movedOld = false;
            if (File.Exists(exePath))
            {
                // The running exe is moved, not deleted: Windows allows renaming an image that is
                // in use but not deleting it.
                File.Move(exePath, rebornPath);
                movedOld = true;
                if (log != null) log.Info("self-update: " + Path.GetFileName(exePath) + " → " + Path.GetFileName(rebornPath));
            }
            try
            {
                File.Move(newPath, exePath);
                if (log != null) log.Info("self-update: " + Path.GetFileName(newPath) + " → " + Path.GetFileName(exePath));
            }
            catch (Exception e)
            {
                // Rollback is attempted only if the old exe was actually moved. A failed rollback
                // is logged, and the original placement error is still thrown.
                if (movedOld)
                {
                    try
                    {
                        File.Move(rebornPath, exePath); // rollback
                        if (log != null) log.Warn("self-update: rollback, " + Path.GetFileName(rebornPath) + " → " + Path.GetFileName(exePath));
                    }
                    catch (Exception re) { if (log != null) log.Error("self-update: rollback falló: " + re.Message); }
                }
                throw new IOException("no se pudo colocar el launcher nuevo: " + e.Message, e);
            }
        }

        /// <summary>
        /// Argumentos con los que relanzar. Salvo para un destino ajeno, empiezan por
        /// <see cref="NoRebornArg"/> y <c>--reborn-parent &lt;pid&gt;</c>; después van los
        /// originales sin esos dos (el builder los pone cuando hace falta). Para un destino
        /// ajeno solo se conservan -a/-p/-s/-l con su valor y -g.
        /// </summary>
        public static string BuildRelaunchArguments(IEnumerable<string> originalArgs, int parentPid, bool foreignTarget = false)
        {
            // Example, not foreign, pid 456, originals {"-a","x
            // y","--reborn-parent","123","-noreborn"}: the result is -noreborn --reborn-parent 456
            // -a "x y".
            var parts = new List<string>();
            if (!foreignTarget)
            {
                parts.Add(NoRebornArg);   // este exe viene de un relanzamiento → no se repite
                parts.Add(RebornParentArg);
                parts.Add(parentPid.ToString(CultureInfo.InvariantCulture));
            }
            var args = new List<string>(originalArgs);
            for (int i = 0; i < args.Count; i++)
            {
                string a = args[i];
                if (string.Equals(a, NoRebornArg, StringComparison.OrdinalIgnoreCase))
                    continue; // el builder lo lleva siempre que hace falta
                if (string.Equals(a, RebornParentArg, StringComparison.OrdinalIgnoreCase))
                {
                    // Skips the old pid as well. If --reborn-parent is the last argument, i runs
                    // past the end and the loop simply stops.
                    i++; // el valor también sale del argv
                    continue;
                }
                if (foreignTarget)
                {
                    string low = a.ToLowerInvariant();
                    // For a foreign target, {"-a","x y","--lang","es","-g"} gives -a "x y" -g. A
                    // trailing -a with no value is dropped, and the option name itself is not
                    // quoted.
                    if (low == "-a" || low == "-p" || low == "-s" || low == "-l")
                    {
                        if (i + 1 < args.Count) { parts.Add(a); parts.Add(QuoteArg(args[++i])); }
                        continue;
                    }
                    if (low == "-g") { parts.Add(a); continue; }
                    // Opciones propias con valor: se descartan junto con su valor.
                    if (a.StartsWith("-", StringComparison.Ordinal) &&
                        a.StartsWith("--", StringComparison.Ordinal) && OwnOptionTakesValue(low))
                    { i++; continue; }
                    continue;
                }
                parts.Add(QuoteArg(a));
            }
            return string.Join(" ", parts);
        }

        /// <summary>Opciones propias del launcher que llevan un valor a continuación.</summary>
        private static bool OwnOptionTakesValue(string lowerArg)
        {
            return lowerArg == "--lang" || lowerArg == "--ui-lang" || lowerArg == "--mirror"
                || lowerArg == "--screenshot" || lowerArg == "--screenshot-live"
                || lowerArg == RebornParentArg;
        }

        /// <summary>Entrecomillado estilo CommandLineToArgvW (para relanzar sin alterar los argumentos).</summary>
        public static string QuoteArg(string arg)
        {
            // Empty strings fall through and become "", so an empty argument survives re-parsing.
            if (arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '\t', '\n', '\u000b', '"' }) < 0)
                return arg;
            var sb = new StringBuilder();
            sb.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') { backslashes++; continue; }
                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one to escape the quote: a\"b
                    // becomes "a\\\"b".
                    sb.Append('\\', backslashes * 2 + 1);
                    sb.Append('"');
                    backslashes = 0;
                    continue;
                }
                sb.Append('\\', backslashes);
                backslashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote stays a delimiter: C:\my dir\
            // becomes "C:\my dir\\".
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>Arranca el exe nuevo. Devuelve su pid. El shell cierra la ventana después.</summary>
        public static int Relaunch(RelaunchInfo info, Log log = null)
        {
            var psi = new ProcessStartInfo(info.ExePath, info.Arguments)
            {
                WorkingDirectory = info.WorkingDirectory,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            // Disposing the Process only releases the handle; the started launcher keeps running.
            using (Process p = Process.Start(psi))
            {
                if (p == null) throw new InvalidOperationException("Process.Start devolvió null");
                if (log != null) log.Info("self-update: relanzado pid=" + p.Id + " " + info);
                return p.Id;
            }
        }

        // ---------------- loader lazy ----------------

        private sealed class LoaderResult
        {
            public bool Applied;
            public bool Verified;
            public bool OldLeft;
            public string Error;
        }

        private async Task<LoaderResult> ApplyLoaderAsync(ManifestEntry e, bool dryRun,
            IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            var r = new LoaderResult();
            string bz2Path = Path.Combine(_paths.TmpDir, "WebView2Loader.dll.bz2");
            string newPath = Path.Combine(_paths.TmpDir, "WebView2Loader.dll.new");
            TryDelete(newPath);
            await _http.DownloadToFileAsync(mirror => _channel.BuildFileUrl(mirror, e.Path), bz2Path,
                null, null, ct).ConfigureAwait(false);
            long produced;
            uint crc;
            try { ExtractBz2(bz2Path, newPath, out produced, out crc); }
            catch (Exception ex)
            {
                TryDelete(bz2Path);
                r.Error = "bunzip2: " + ex.Message;
                return r;
            }
            TryDelete(bz2Path);
            // The loader trusts the size and CRC counted during extraction instead of rereading
            // the file.
            if (produced != e.Size || crc != e.Crc32)
            {
                TryDelete(newPath);
                r.Error = "crc/size no cuadra (local " + produced + "/" + crc + " vs manifest " + e.Size + "/" + e.Crc32 + ")";
                return r;
            }
            string reason;
            if (!IsValidPeDll(newPath, out reason))
            {
                TryDelete(newPath);
                r.Error = "no es una DLL PE válida (" + reason + ")";
                return r;
            }
            r.Verified = true;
            if (dryRun)
            {
                TryDelete(newPath);
                return r;
            }
            // Step 1 of ApplyLoaderFile clears any leftover .old from a previous run before the
            // current loader is renamed.
            bool oldLeft = ApplyLoaderFile(_paths.LoaderFile, newPath, _paths.LoaderOldFile, _log);
            r.Applied = true;
            r.OldLeft = oldLeft;
            RecordApplied(e);
            return r;
        }

        /// <summary>
        /// Aplica <paramref name="newPath"/> como <paramref name="loaderPath"/>: limpiar
        /// residuo <c>.old</c> huérfano si se puede, renombrar el actual a
        /// <paramref name="oldPath"/> y mover el nuevo encima. Devuelve <c>true</c> si el
        /// loader viejo quedó bloqueado como <c>.old</c> y no se pudo borrar.
        /// </summary>
        public static bool ApplyLoaderFile(string loaderPath, string newPath, string oldPath, Log log = null)
        {
            // 1) residuo de una pasada anterior
            if (File.Exists(oldPath))
            {
                try { File.SetAttributes(oldPath, FileAttributes.Normal); File.Delete(oldPath); }
                catch { }
            }
            // 2) el vigente pasa a .old
            bool movedOld = false;
            if (File.Exists(loaderPath))
            {
                // If the leftover .old could not be deleted in step 1, a 6-hex-char suffix gives
                // the current loader a free name instead.
                if (File.Exists(oldPath)) oldPath = oldPath + "." + Guid.NewGuid().ToString("N").Substring(0, 6);
                File.Move(loaderPath, oldPath);
                movedOld = true;
                if (log != null) log.Info("self-update: " + Path.GetFileName(loaderPath) + " → " + Path.GetFileName(oldPath));
            }
            // 3) el nuevo en su sitio
            try { File.Move(newPath, loaderPath); }
            catch (Exception e)
            {
                // The rollback error is swallowed so the caller sees why placement failed.
                if (movedOld) { try { File.Move(oldPath, loaderPath); } catch { } }
                throw new IOException("no se pudo colocar el loader nuevo: " + e.Message, e);
            }
            if (!movedOld) return false;
            // A loader that is still loaded cannot be deleted. In that case it stays as .old and
            // step 1 of a later run removes it.
            try { File.Delete(oldPath); return false; }
            catch { return true; } // bloqueado: queda como .old
        }

        /// <summary>Validador PE específico de DLL (MZ + PE, x86/x64, bit IMAGE_FILE_DLL).</summary>
        public static bool IsValidPeDll(string path, out string reason)
        {
            reason = string.Empty;
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var br = new BinaryReader(fs))
                {
                    if (fs.Length < 0x58) { reason = "demasiado pequeño"; return false; }
                    if (br.ReadUInt16() != 0x5A4D) { reason = "sin firma MZ"; return false; }
                    fs.Position = 0x3C;
                    uint lfanew = br.ReadUInt32();
                    // The bound lfanew + 24 only needs Characteristics (lfanew + 22..24) to be
                    // readable, because this check does not look at the magic. Only the DLL bit is
                    // required; the executable-image bit is not checked.
                    if (lfanew < 0x40 || (ulong)lfanew + 24 > (ulong)fs.Length) { reason = "e_lfanew fuera de rango"; return false; }
                    fs.Position = lfanew;
                    if (br.ReadUInt32() != 0x00004550) { reason = "sin firma PE"; return false; }
                    ushort machine = br.ReadUInt16();
                    if (machine != 0x014C && machine != 0x8664) { reason = "máquina no soportada"; return false; }
                    fs.Position = lfanew + 4 + 18;
                    ushort characteristics = br.ReadUInt16();
                    const ushort ImageFileDll = 0x2000;
                    if ((characteristics & ImageFileDll) == 0) { reason = "no es una DLL"; return false; }
                    return true;
                }
            }
            catch (Exception ex) { reason = ex.Message; return false; }
        }

        /// <summary>Extrae el bz2 y devuelve tamaño+CRC32 producidos (streaming).</summary>
        public static void ExtractBz2(string bz2Path, string outPath, out long size, out uint crc)
        {
            size = 0;
            // The CRC starts at 0 and is updated for each chunk as it is written, so size and CRC
            // describe exactly the bytes on disk.
            crc = 0u;
            var buffer = new byte[64 * 1024];
            using (var src = new FileStream(bz2Path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024))
            using (Stream bz = Bzip2Util.OpenDecompress(src))
            using (var outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024))
            {
                int read;
                while ((read = bz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    outFs.Write(buffer, 0, read);
                    crc = Crc32Util.Update(crc, buffer, 0, read);
                    size += read;
                }
                // Flush(true) pushes the data to disk before the file is moved into place.
                outFs.Flush(true);
            }
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) { File.SetAttributes(path, FileAttributes.Normal); File.Delete(path); } }
            catch { }
        }

        // IProgress síncrono: informa en el mismo hilo e ignora excepciones del manejador.
        private sealed class SyncProgress<T> : IProgress<T>
        {
            private readonly Action<T> _handler;
            public SyncProgress(Action<T> handler) { _handler = handler; }
            /// <summary>
            /// Runs the handler inline on the reporting thread and swallows its exceptions, so a
            /// failing progress handler cannot abort the download.
            /// </summary>
            public void Report(T value) { try { _handler(value); } catch { } }
        }
    }
}
