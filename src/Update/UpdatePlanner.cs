/*
 * Sorts every entry of a remote manifest into download, packed download, delete, self-update,
 * skip, forget or keep lists on an UpdatePlan, while counting bytes and cases along the way.
 * UpdatePlanner.Plan first walks the loose list against the applied baseline, or against disk and
 * the pkg index when there is no baseline. PlanPacked then matches the packed rows against the pkg
 * index. A final pass turns baseline entries the channel no longer lists into deletes, forgets or
 * keeps. The disk index is built at most once and passed by reference between the passes. The
 * remaining classes carry progress and apply results.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Launcher.Core.Diag;
using Launcher.Core.Game;
using Launcher.Core.Pkg;
using Launcher.Core.Protocol;
using Launcher.Core.State;

namespace Launcher.Core.Update;

/// <summary>
/// Immutable pairing of a manifest entry with the chosen action and a readable reason.
/// AdoptIntoApplied is set on some skips: where content is judged to match the channel but the
/// baseline record is missing or has another timestamp, and on self-update files that already
/// match.
/// </summary>
public sealed class PlanItem
{
    public PlanItem(ManifestEntry entry, PlanAction action, string reason, bool adopt = false)
    {
        Entry = entry;
        Action = action;
        Reason = reason;
        AdoptIntoApplied = adopt;
    }

    public ManifestEntry Entry { get; }
    public PlanAction Action { get; }
    public string Reason { get; }
    public bool AdoptIntoApplied { get; }
    public override string ToString() => Action + " " + Entry.Path + " (" + Reason + ")";
}

/// <summary>
/// Result of one planning run. UpdatePlanner fills the lists and counters, and Summary renders them
/// for the log.
/// </summary>
public sealed class UpdatePlan
{
    /// <summary>
    /// Sum of entry sizes for both loose and packed downloads. Self-updates are not counted.
    /// </summary>
    public long DownloadBytes { get; set; }
    /// <summary>
    /// Only loose downloads add here, each adding min(local size, entry size), so packed downloads
    /// never offset DownloadBytes.
    /// </summary>
    public long ReplacedBytes { get; set; }
    public long MaxDownloadSize { get; set; }
    /// <summary>
    /// Clamped at zero. For example, 10 MB to download against 12 MB replaced gives 0, and 10 MB
    /// against 4 MB gives 6 MB.
    /// </summary>
    public long NetBytes => DownloadBytes <= ReplacedBytes ? 0 : DownloadBytes - ReplacedBytes;
    public int LooseRequiredSeen { get; set; }
    public int LauncherOwnedSeeded { get; set; }
    public int LauncherOwnedDiffer { get; set; }
    public int RemoteCount { get; set; }
    public int AppliedCount { get; set; }
    public bool PackedListPresent { get; set; }
    public int PackedRows { get; set; }
    public int PackedOk { get; set; }
    public int PackedOverlap { get; set; }
    public bool PackedNoIndex { get; set; }
    public int PackedStrays { get; set; }
    /// <summary>
    /// Counts loose and packed downloads only; SelfUpdates are not included.
    /// </summary>
    public int TotalDownloads => Downloads.Count + PackedDownloads.Count;
    public AppliedSource BaselineSource { get; set; }
    public bool FirstRunWithoutBaseline { get; set; }
    public bool PkgIndexUsed { get; set; }
    public int LocalCrcChecks { get; set; }
    public bool HasDeletesIni { get; set; }
    public int Forced { get; set; }
    public bool LauncherExeInManifest { get; set; }
    public bool LauncherExeInSync { get; set; }
    /// <summary>
    /// Ignores SelfUpdates, Forget and Keep, so a plan whose only work is a pending self-update
    /// still reports as up to date.
    /// </summary>
    public bool IsUpToDate => Downloads.Count == 0 && PackedDownloads.Count == 0 && Deletes.Count == 0;
    public bool SelfUpdatePending => SelfUpdates.Count > 0;

    public List<PlanItem> Downloads { get; } = new();
    public List<PlanItem> PackedDownloads { get; } = new();
    public List<PlanItem> Deletes { get; } = new();
    public List<PlanItem> Skips { get; } = new();
    public List<PlanItem> SelfUpdates { get; } = new();
    public List<PlanItem> Forget { get; } = new();
    public List<PlanItem> Keep { get; } = new();

    /// <summary>
    /// Yields the buckets in a fixed order: downloads, packed, deletes, self-updates, skips,
    /// forget, keep.
    /// </summary>
    public IEnumerable<PlanItem> All()
    {
        foreach (PlanItem item in Downloads)
        {
            yield return item;
        }
        foreach (PlanItem item in PackedDownloads)
        {
            yield return item;
        }
        foreach (PlanItem item in Deletes)
        {
            yield return item;
        }
        foreach (PlanItem item in SelfUpdates)
        {
            yield return item;
        }
        foreach (PlanItem item in Skips)
        {
            yield return item;
        }
        foreach (PlanItem item in Forget)
        {
            yield return item;
        }
        foreach (PlanItem item in Keep)
        {
            yield return item;
        }
    }

    /// <summary>
    /// One log line with Spanish labels. The optional sections (first run, packed list, net bytes,
    /// forced, strays, keep, seeded) appear only when their flag is set or their count is non-zero.
    /// </summary>
    public string Summary() =>
        "remoto=" + RemoteCount + " applied=" + AppliedCount + " baseline=" + BaselineSource
        + (FirstRunWithoutBaseline ? " (primera ejecución" + (PkgIndexUsed ? ", con pkg.idx" : ", sin pkg.idx") + ", " + LocalCrcChecks + " CRC locales)" : "")
        + (PackedListPresent
            ? " pkg=" + PackedRows + " (ok=" + PackedOk
              + (PackedOverlap > 0 ? " solapadas=" + PackedOverlap : "")
              + (PackedNoIndex ? ", SIN pkg.idx: no se toca el paquete" : "") + ")"
            : "")
        + " | descargar=" + TotalDownloads
        + (PackedDownloads.Count > 0 ? " (empaquetados=" + PackedDownloads.Count + ")" : "")
        + " (" + FormatBytes(DownloadBytes) + (ReplacedBytes > 0 ? ", neto " + FormatBytes(NetBytes) : "") + ")"
        + (Forced > 0 ? " [forzados=" + Forced + "]" : "")
        + " borrar=" + Deletes.Count
        + (PackedStrays > 0 ? " (sueltos en ruta empaquetada=" + PackedStrays + ")" : "")
        + " igual=" + Skips.Count + " selfUpdate=" + SelfUpdates.Count + " olvidar=" + Forget.Count
        + (Keep.Count > 0 ? " conservar=" + Keep.Count : "")
        + (LauncherOwnedSeeded > 0 ? " sembrados=" + LauncherOwnedSeeded : "");

    /// <summary>
    /// Uses binary units. For example, 1536 gives "1.5 KB", 1048576 gives "1.0 MB", and gigabytes
    /// get two decimals. Negative values fall into the first branch and print as bytes.
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return bytes + " B";
        }
        if (bytes < 1024L * 1024)
        {
            return (bytes / 1024d).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
        }
        if (bytes < 1024L * 1024 * 1024)
        {
            return (bytes / (1024d * 1024)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
        }
        return (bytes / (1024d * 1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " GB";
    }
}

/// <summary>
/// Snapshot passed to IProgress during the loose-list pass: entries checked so far, total and
/// current path.
/// </summary>
public sealed class PlanProgress
{
    public int Checked { get; set; }
    public int Total { get; set; }
    public string? Current { get; set; }
}

/// <summary>
/// Decide qué hay que traerse y qué hay que borrar, comparando el manifest remoto contra el
/// estado local. Es la única pieza que decide; el resto sólo ejecuta.
/// </summary>
public sealed class UpdatePlanner
{
    private readonly ClientPaths _paths;
    private readonly AppliedManifest _applied;
    /// <summary>
    /// Null when no pkg index is available. The no-baseline branch then cannot trust packed
    /// content, and PlanPacked plans nothing from the package.
    /// </summary>
    private readonly PkgIndex? _pkg;
    private readonly Log? _log;

    public UpdatePlanner(ClientPaths paths, AppliedManifest applied, PkgIndex? pkg = null, Log? log = null)
    {
        _paths = paths;
        _applied = applied;
        _pkg = pkg;
        _log = log;
    }

    /// <summary>
    /// Claves de ruta cuya entrada de manifest se descarga igual aunque el planificador la daría por buena.
    /// </summary>
    public System.Collections.Generic.ISet<string>? ForceKeys { get; set; }

    /// <summary>
    /// Filas de la lista empaquetada del canal; se comparan contra el índice de pkg (tamaño + crc).
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<ManifestEntry>? PackedRemote { get; set; }

    /// <summary>
    /// Con baseline, revalida contra el disco los sueltos de Translate cuyo crc y tamaño coinciden.
    /// </summary>
    public bool RevalidateLooseTranslate { get; set; }

    /// <summary>
    /// Nombre del LanguageIni del idioma activo.
    /// </summary>
    public string? LangIniName { get; set; }

    /// <summary>
    /// Exact ordinal match against the launcher executable and loader keys. These go through
    /// self-update instead of normal download.
    /// </summary>
    public static bool IsSelfUpdatePath(string key)
    {
        return key == SelfUpdater.ExeKey || key == SelfUpdater.LoaderKey;
    }

    /// <summary>
    /// Archivos del overlay Translate que tienen que estar sueltos.
    /// </summary>
    public static bool IsLooseRequired(string key)
    {
        // The comparison is ordinal, so only keys already spelled in lowercase with backslashes
        // can match.
        if (string.IsNullOrEmpty(key) || !key.StartsWith("data\\translate", StringComparison.Ordinal))
        {
            return false;
        }
        int end = "data\\translate".Length; // "data\translate" son 14 caracteres
        if (key.Length <= end)
        {
            return false;
        }
        // Any file under the data\translate folder itself.
        if (key[end] == '\\')
        {
            return true;
        }
        // Otherwise only a language-suffixed folder, data\translate_<code>\, qualifies; names such
        // as data\translatex are rejected.
        if (key[end] != '_')
        {
            return false;
        }

        // For a two-letter supported code xx, start is 14+1+2=17. The key qualifies when key[17]
        // is a backslash and the characters at 15..16 equal xx; a folder name with no file after
        // it fails the length check.
        foreach (string lang in LangIni.Supported)
        {
            int start = end + 1 + lang.Length;
            if (key.Length > start && key[start] == '\\' && string.CompareOrdinal(key, end + 1, lang, 0, lang.Length) == 0)
            {
                return true;
            }
        }
        return false;
    }

    public static bool IsLauncherOwned(string key, string? langIniName = null)
    {
        // The three fixed ini files are always launcher-owned. The active language ini is added
        // only when a non-blank name is given, normalized the same way as manifest keys.
        if (key == "connect.ini" || key == "gffeatures.ini" || key == "client.ini")
        {
            return true;
        }
        return !string.IsNullOrWhiteSpace(langIniName) && key == ManifestEntry.NormalizeKey("\\" + langIniName!.Trim());
    }

    /// <summary>
    /// Estado del jugador: <c>user.ini</c> y <c>usersetting\</c>. El canal sólo lo lleva como semilla.
    /// </summary>
    public static bool IsPlayerState(string key)
    {
        if (string.IsNullOrEmpty(key))
        {
            return false;
        }
        if (key == "user.ini")
        {
            return true;
        }
        // The bare "usersetting\" prefix does not count; at least one character must follow it.
        return key.StartsWith("usersetting\\", StringComparison.Ordinal) && key.Length > "usersetting\\".Length;
    }

    /// <summary>
    /// Archivos protegidos que da igual lo que diga el manifest: el pkg y el estado del launcher.
    /// </summary>
    public static bool IsProtectedPath(string key)
    {
        if (key == "pkg.idx" || key == "pkg.sp")
        {
            return true;
        }
        // Only root-level files (no backslash) named pkg*.pkg count. For example, "pkg001.pkg" is
        // protected but "data\pkg001.pkg" is not.
        if (key.IndexOf('\\') < 0
            && key.StartsWith("pkg", StringComparison.Ordinal)
            && key.EndsWith(".pkg", StringComparison.Ordinal))
        {
            return true;
        }
        // The launcher's own state, logs and tmp subtrees are never written from the manifest.
        if (key.StartsWith("launcher\\state\\", StringComparison.Ordinal)
            || key.StartsWith("launcher\\logs\\", StringComparison.Ordinal)
            || key.StartsWith("launcher\\tmp\\", StringComparison.Ordinal))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Una ruta que intenta salirse del directorio del juego: absoluta, UNC o con <c>..</c>.
    /// </summary>
    public static bool IsUnsafePath(string manifestPath)
    {
        // Works on the raw manifest path rather than the key, after turning forward slashes into
        // backslashes.
        string p = manifestPath.Replace('/', '\\');
        if (p.Length == 0)
        {
            return true;
        }
        // Any colon is rejected, which covers drive letters as well as colons anywhere else in the
        // path.
        if (p.IndexOf(':') >= 0)
        {
            return true;
        }
        if (p.StartsWith(@"\\", StringComparison.Ordinal))
        {
            return true;
        }
        // Only a whole ".." segment is rejected; a name such as "..data" passes.
        foreach (string part in p.Split('\\'))
        {
            if (part == "..")
            {
                return true;
            }
        }
        if (p.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
        {
            return true;
        }

        // After stripping leading backslashes, an empty result or a trailing backslash names a
        // folder rather than a file. For example, "\" and "data\" are both unsafe.
        string trimmed = p.TrimStart('\\');
        return trimmed.Length == 0 || trimmed.EndsWith(@"\", StringComparison.Ordinal);
    }

    /// <summary>
    /// Planifica sobre el manifest ya descargado y verificado. Corre en background.
    /// </summary>
    public Task<UpdatePlan> PlanAsync(
        IReadOnlyList<ManifestEntry> remote,
        IProgress<PlanProgress>? progress,
        CancellationToken ct)
    {
        // Runs the synchronous Plan on the thread pool. The token is also given to Task.Run, so an
        // already-cancelled token cancels the task before it starts.
        return Task.Run(() => Plan(remote, progress, ct), ct);
    }

    /// <summary>
    /// Each entry meets the checks in a fixed order: duplicate, unsafe, protected, launcher-owned
    /// or player state, self-update, forced, then the baseline or no-baseline comparison. Because
    /// of this order, ForceKeys can never force a protected, owned or self-update path.
    /// </summary>
    public UpdatePlan Plan(IReadOnlyList<ManifestEntry> remote, IProgress<PlanProgress>? progress = null, CancellationToken ct = default)
    {
        var plan = new UpdatePlan
        {
            RemoteCount = remote.Count,
            AppliedCount = _applied.Count,
            BaselineSource = _applied.Source,
            FirstRunWithoutBaseline = !_applied.HasBaseline,
            PkgIndexUsed = _pkg != null && !_applied.HasBaseline,
        };

        // Every distinct loose key goes in here, including those later skipped as unsafe or
        // protected. That keeps them out of the final delete pass and makes PlanPacked treat them
        // as overlaps.
        var remoteKeys = new HashSet<string>(StringComparer.Ordinal);
        Dictionary<string, ManifestEntry> baseline = _applied.Snapshot();

        // Primera instalación sin baseline: índice local construido una sola vez.
        Dictionary<string, long>? localIndex = _applied.HasBaseline ? null : BuildLocalIndex(ct);

        int checked_ = 0;
        foreach (ManifestEntry entry in remote)
        {
            ct.ThrowIfCancellationRequested();
            checked_++;
            // Reports every 500 entries and once on the last one, so the final report always shows
            // Checked equal to Total.
            if (progress != null && (checked_ % 500 == 0 || checked_ == remote.Count))
            {
                progress.Report(new PlanProgress { Checked = checked_, Total = remote.Count, Current = entry.Path });
            }

            string key = entry.Key;
            // The first occurrence wins; later copies are logged and dropped before any other
            // check.
            if (!remoteKeys.Add(key))
            {
                _log?.Warn("manifest: entrada duplicada " + entry.Path + " (se ignora la repetida)");
                continue;
            }

            // Only flags the presence of deletes.ini; the entry is still planned like any other
            // file.
            if (key == "deletes.ini")
            {
                plan.HasDeletesIni = true;
            }

            // Unsafe entries are skipped but stay in remoteKeys, so a baseline record under the
            // same key is not deleted.
            if (IsUnsafePath(entry.Path))
            {
                plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "ruta insegura"));
                _log?.Warn("manifest: ruta insegura ignorada: " + entry.Path);
                continue;
            }

            if (IsProtectedPath(key))
            {
                plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "protegido (pkg/estado del launcher)"));
                continue;
            }

            bool isPlayerState = IsPlayerState(key);
            // Launcher-owned and player-state files are only seeded when missing. Once a local
            // copy exists it always wins and is never overwritten.
            if (IsLauncherOwned(key, LangIniName) || isPlayerState)
            {
                string why = isPlayerState ? "es estado del jugador" : "lo gestiona el launcher";
                string local = _paths.Resolve(entry.Path);
                if (!File.Exists(local))
                {
                    // A local size of 0 is passed because the file is known to be absent, so
                    // nothing is added to ReplacedBytes.
                    AddDownload(plan, entry, why + " pero falta: se siembra del canal", 0);
                    plan.LauncherOwnedSeeded++;
                    _log?.Warn("manifest: " + entry.Path + " no existe en el cliente: se siembra del canal (a partir de ahí manda el local)");
                    continue;
                }

                plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, why + " (no se sobrescribe)"));
                long ownedSize;
                // A read failure yields size -1, which always counts as differing. The mismatch is
                // only logged, and LauncherOwnedDiffer counts launcher-owned files but not player
                // state.
                uint ownedCrc = SafeCrc(local, out ownedSize);
                if (ownedSize != entry.Size || ownedCrc != entry.Crc32)
                {
                    if (isPlayerState)
                    {
                        _log?.Info("manifest: " + entry.Path + " es estado del jugador: no se aplica");
                    }
                    else
                    {
                        _log?.Warn("manifest: " + entry.Path + " del canal DIFIERE del local (canal size=" + entry.Size
                        + " crc=" + entry.Crc32 + ", local size=" + ownedSize + " crc=" + ownedCrc + ") y no se aplica: lo gestiona el launcher");
                        plan.LauncherOwnedDiffer++;
                    }
                }
                else
                {
                    _log?.Info("manifest: " + entry.Path + " " + why + ": no se aplica");
                }

                continue;
            }

            // Self-update files go to SelfUpdates rather than Downloads, so they add nothing to
            // DownloadBytes or TotalDownloads.
            if (IsSelfUpdatePath(key))
            {
                string local = _paths.Resolve(entry.Path);
                if (key == SelfUpdater.ExeKey)
                {
                    plan.LauncherExeInManifest = true;
                }

                if (!File.Exists(local))
                {
                    plan.SelfUpdates.Add(new PlanItem(entry, PlanAction.SelfUpdate, "self-update: archivo ausente"));
                }
                else
                {
                    long size;
                    uint crc = SafeCrc(local, out size);
                    if (size == entry.Size && crc == entry.Crc32)
                    {
                        plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "self-update: igual", adopt: true));
                        if (key == SelfUpdater.ExeKey)
                        {
                            plan.LauncherExeInSync = true;
                        }
                    }
                    else
                    {
                        plan.SelfUpdates.Add(new PlanItem(entry, PlanAction.SelfUpdate, "self-update: CRC distinto (" + crc + " ≠ " + entry.Crc32 + ")"));
                    }
                }

                continue;
            }

            // A forced key is downloaded whatever the baseline or disk says, and is counted in
            // Forced.
            if (ForceKeys != null && ForceKeys.Contains(key))
            {
                AddDownload(plan, entry, "reparación forzada");
                plan.Forced++;
                continue;
            }

            // With a baseline, the entry is compared against the recorded baseline entry rather
            // than the disk; only Translate loose files are checked on disk.
            if (_applied.HasBaseline)
            {
                if (!baseline.TryGetValue(key, out ManifestEntry? had))
                {
                    // No local size is passed here, so AddDownload looks the file up to estimate
                    // the replaced bytes.
                    AddDownload(plan, entry, "nuevo");
                    continue;
                }

                if (IsLooseRequired(key))
                {
                    plan.LooseRequiredSeen++;
                }

                // A match needs both the same crc and the same size. The timestamp only decides
                // whether the skip is adopted.
                bool hasMatches = had.Crc32 == entry.Crc32 && had.Size == entry.Size;

                // Translate loose files must physically exist, so the baseline match is
                // double-checked against disk.
                if (hasMatches && IsLooseRequired(key))
                {
                    string localLoose = _paths.Resolve(entry.Path);
                    if (!File.Exists(localLoose))
                    {
                        AddDownload(plan, entry, "suelto obligatorio ausente (Translate)", 0);
                    }
                    else if (RevalidateLooseTranslate)
                    {
                        plan.LocalCrcChecks++;
                        long localSize;
                        uint localCrc = SafeCrc(localLoose, out localSize);

                        if (localSize == entry.Size && localCrc == entry.Crc32)
                        {
                            // Adopted only when the timestamp changed, which keeps the baseline
                            // timestamp in step with the channel.
                            plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "revalidado OK (Translate)", had.Timestamp != entry.Timestamp));
                        }
                        else
                        {
                            // A read failure (size -1) is passed as 0, so it adds no replaced
                            // bytes.
                            AddDownload(plan, entry, "revalidación: suelto con crc/size distinto (Translate)", localSize < 0 ? 0 : localSize);
                        }
                    }
                    else if (had.Timestamp == entry.Timestamp)
                    {
                        plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "igual (crc+timestamp)"));
                    }
                    else
                    {
                        plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "igual (crc; timestamp adoptado)", adopt: true));
                    }
                }
                else if (hasMatches && had.Timestamp == entry.Timestamp)
                {
                    plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "igual (crc+timestamp)"));
                }
                else if (hasMatches)
                {
                    plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "igual (crc; timestamp adoptado)", adopt: true));
                }
                else
                {
                    // When both crc and size differ, the reason names the crc.
                    AddDownload(plan, entry, had.Crc32 != entry.Crc32 ? "cambiado (crc)" : "cambiado (size)");
                }

                continue;
            }

            // Sin baseline (instalación limpia, o sesión previa sin nada aplicado).
            if (IsLooseRequired(key))
            {
                plan.LooseRequiredSeen++;
            }

            // The index keys are lowercase relative paths, so a lookup only hits when entry.Key
            // uses that same form.
            if (localIndex!.TryGetValue(key, out long indexedSize))
            {
                if (indexedSize != entry.Size)
                {
                    // A size mismatch downloads without reading the CRC. For example, a local file
                    // of 900 bytes against an entry of 1000 adds 900 to ReplacedBytes.
                    AddDownload(plan, entry, "suelto con tamaño distinto", indexedSize);
                    continue;
                }

                // Only equal-size files pay for a full CRC read, and each read is counted in
                // LocalCrcChecks.
                plan.LocalCrcChecks++;
                long existingSize;
                uint existingCrc = SafeCrc(_paths.Resolve(entry.Path), out existingSize);
                if (existingSize == entry.Size && existingCrc == entry.Crc32)
                {
                    plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "suelto OK (crc)", adopt: true));
                }
                else
                {
                    AddDownload(plan, entry, "suelto con crc distinto", indexedSize);
                }
            }
            else if (_pkg != null && _pkg.Contains(key))
            {
                if (IsLooseRequired(key))
                {
                    AddDownload(plan, entry, "en pkg pero tiene que estar SUELTO (Translate)", 0);
                }
                else
                {
                    plan.Skips.Add(new PlanItem(entry, PlanAction.Skip, "en pkg (se confía)", adopt: true));
                }
            }
            else
            {
                AddDownload(plan, entry, "ausente", 0);
            }
        }

        // Lista empaquetada: devuelve las rutas que quedaron planificadas como sueltos a borrar.
        HashSet<string> packedPlanned = PlanPacked(plan, remoteKeys, ref localIndex, ct);

        // Segunda pasada: lo del baseline que el canal ya no lista.
        foreach (System.Collections.Generic.KeyValuePair<string, ManifestEntry> pair in baseline)
        {
            if (!remoteKeys.Contains(pair.Key) && !packedPlanned.Contains(pair.Key))
            {
                ManifestEntry previous = pair.Value;
                if (IsLooseRequired(pair.Key))
                {
                    // A Translate loose file dropped from the channel is neither deleted nor
                    // forgotten; it stays in Keep.
                    plan.Keep.Add(new PlanItem(previous, PlanAction.Skip, "ya no está en el manifest: ni se borra ni se olvida (suelto obligatorio)"));
                }
                else if (IsSelfUpdatePath(pair.Key) || IsProtectedPath(pair.Key) || IsLauncherOwned(pair.Key, LangIniName) || IsPlayerState(pair.Key) || IsUnsafePath(previous.Path))
                {
                    // Special or unsafe paths are only dropped from the plan's record. Their
                    // reason states that the file itself is left alone.
                    plan.Forget.Add(new PlanItem(previous, PlanAction.Skip, "ya no está en el manifest (no se toca el archivo)"));
                }
                else
                {
                    // Everything else dropped from the channel is deleted.
                    plan.Deletes.Add(new PlanItem(previous, PlanAction.Delete, "ya no está en el manifest"));
                }
            }
        }

        _log?.Info("plan: " + plan.Summary());
        return plan;
    }

    /// <summary>
    /// Planificación de la lista empaquetada contra el índice de pkg: lo que coincide en tamaño y crc
    /// no se descarga; lo que difiere o falta se descarga empaquetado. Un suelto local en una ruta
    /// empaquetada se anota para borrar. Sin índice de pkg no se planifica nada del paquete.
    /// </summary>
    private System.Collections.Generic.HashSet<string> PlanPacked(
        UpdatePlan plan,
        HashSet<string> seen,
        ref Dictionary<string, long>? localIndex,
        CancellationToken ct)
    {
        // Holds the keys of loose stray files this pass schedules for deletion, so the caller's
        // baseline pass can skip them.
        var planned = new HashSet<string>(StringComparer.Ordinal);
        IReadOnlyList<ManifestEntry>? packed = PackedRemote;
        // With no packed list, PackedListPresent stays false and nothing is planned.
        if (packed == null || packed.Count == 0)
        {
            return planned;
        }

        plan.PackedListPresent = true;
        plan.PackedRows = packed.Count;

        // Without a pkg index, no packed row is planned and no stray is deleted.
        if (_pkg == null)
        {
            plan.PackedNoIndex = true;
            _log?.Warn("lista empaquetada de " + packed.Count + " filas pero no hay pkg.idx legible: no se planifica nada del paquete");
            return planned;
        }

        if (localIndex == null)
        {
            // Assigned through ref, so the caller's variable also receives the index.
            localIndex = BuildLocalIndex(ct);
        }

        var listSeen = new HashSet<string>(StringComparer.Ordinal);
        foreach (ManifestEntry entry in packed)
        {
            ct.ThrowIfCancellationRequested();
            string key = entry.Key;
            if (!listSeen.Add(key))
            {
                _log?.Warn("lista empaquetada: entrada duplicada " + entry.Path + " (se ignora la repetida)");
                continue;
            }

            // Loose rows win over packed rows. This includes loose rows that were themselves
            // skipped as unsafe or protected.
            if (seen.Contains(key))
            {
                plan.PackedOverlap++;
                _log?.Warn("lista empaquetada: " + entry.Path + " sale también en la lista suelta; manda la suelta y no se toca el paquete");
                continue;
            }

            if (IsUnsafePath(entry.Path))
            {
                _log?.Warn("lista empaquetada: ruta insegura ignorada: " + entry.Path);
                continue;
            }

            if (IsProtectedPath(key) || IsSelfUpdatePath(key) || IsLauncherOwned(key, LangIniName) || IsPlayerState(key))
            {
                _log?.Warn("lista empaquetada: " + entry.Path + " no puede ir dentro del paquete (protegida / del launcher / estado del jugador): se ignora");
                continue;
            }

            if (IsLooseRequired(key))
            {
                _log?.Warn("lista empaquetada: " + entry.Path + " TIENE que estar suelto (overlay Translate): se ignora la fila empaquetada");
                continue;
            }

            // A key missing from pkg.idx is downloaded under that reason even when forced, and
            // then Forced is not incremented.
            bool forced = ForceKeys != null && ForceKeys.Contains(key);
            if (!_pkg.TryGet(key, out PkgEntry pkgEntry))
            {
                AddPackedDownload(plan, entry, "no está en el pkg.idx");
            }
            else if (forced)
            {
                AddPackedDownload(plan, entry, "reparación forzada");
                plan.Forced++;
            }
            else if (pkgEntry.UncompSize == entry.Size && pkgEntry.Crc32 == entry.Crc32)
            {
                plan.PackedOk++; // ya está en el cliente a través del paquete: no se descarga
            }
            else
            {
                // As with loose files, a crc difference takes precedence in the reason text.
                AddPackedDownload(plan, entry, pkgEntry.Crc32 != entry.Crc32 ? "cambiado (crc)" : "cambiado (size)");
            }

            // Runs for every packed row that got this far, including rows already PackedOk. A
            // loose file at a packed path is described as never being read, so it is deleted.
            // Stray files inside the root launcher folder are never found, because that folder is
            // not indexed.
            if (localIndex.ContainsKey(key))
            {
                plan.Deletes.Add(new PlanItem(entry, PlanAction.Delete, "la ruta va dentro del paquete: el suelto no se lee"));
                plan.PackedStrays++;
                planned.Add(key);
            }
        }

        return planned;
    }

    /// <summary>
    /// Unlike AddDownload, this never adds to ReplacedBytes.
    /// </summary>
    private static void AddPackedDownload(UpdatePlan plan, ManifestEntry e, string reason)
    {
        plan.PackedDownloads.Add(new PlanItem(e, PlanAction.DownloadPacked, reason));
        plan.DownloadBytes += e.Size;
        if (e.Size > plan.MaxDownloadSize)
        {
            plan.MaxDownloadSize = e.Size;
        }
    }

    /// <summary>
    /// Un solo recorrido del cliente. Claves en minúsculas para la comparación.
    /// </summary>
    private Dictionary<string, long> BuildLocalIndex(CancellationToken ct)
    {
        // Maps each file's lowercase path relative to the game folder to its length. The walk is
        // iterative, using a stack of pending folders.
        var index = new Dictionary<string, long>(StringComparer.Ordinal);
        string gameDir = _paths.GameDir;
        if (!Directory.Exists(gameDir))
        {
            // A missing game folder gives an empty index, so every loose entry is then looked up
            // in pkg or treated as absent.
            return index;
        }

        // With a game folder of "C:\Game", prefixLength is 8, and "C:\Game\data\a.txt" becomes
        // "data\a.txt".
        int prefixLength = gameDir.Length + 1; // +1 para el '\'
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(gameDir));

        while (pending.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            DirectoryInfo dir = pending.Pop();
            try
            {
                foreach (FileInfo file in dir.EnumerateFiles())
                {
                    string full = file.FullName;
                    if (full.Length <= prefixLength)
                    {
                        continue;
                    }

                    string rel = full.Substring(prefixLength).ToLowerInvariant();
                    index[rel] = file.Length;
                }

                foreach (DirectoryInfo sub in dir.EnumerateDirectories())
                {
                    // Symbolic links and junctions are skipped, which also prevents the walk from
                    // following cycles.
                    if ((sub.Attributes & FileAttributes.ReparsePoint) != 0)
                    {
                        continue; // no se recorren enlaces ni uniones
                    }

                    // La carpeta launcher\ de la raíz no se recorre.
                    if (sub.Parent != null && string.Equals(sub.Parent.FullName, gameDir, StringComparison.OrdinalIgnoreCase)
                        && string.Equals(sub.Name, "launcher", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    pending.Push(sub);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Carpeta sin permisos: no es una actualización pendiente por eso.
            }
            catch (IOException)
            {
            }
        }

        _log?.Info("índice local: " + index.Count + " archivos sueltos bajo " + gameDir);
        return index;
    }

    /// <summary>
    /// localSize -1 means "look it up on disk" and 0 means "known absent". ReplacedBytes adds
    /// min(local, entry); for example, a 3000-byte local file replaced by a 2000-byte entry adds
    /// 2000.
    /// </summary>
    private void AddDownload(UpdatePlan plan, ManifestEntry e, string reason, long localSize = -1)
    {
        plan.Downloads.Add(new PlanItem(e, PlanAction.Download, reason));
        plan.DownloadBytes += e.Size;
        if (localSize < 0)
        {
            localSize = LocalSize(e.Path);
        }

        if (localSize > 0)
        {
            plan.ReplacedBytes += Math.Min(localSize, e.Size);
        }

        if (e.Size > plan.MaxDownloadSize)
        {
            plan.MaxDownloadSize = e.Size;
        }
    }

    /// <summary>
    /// Returns 0 for a missing file and for any error, so failures never add replaced bytes.
    /// </summary>
    private long LocalSize(string manifestPath)
    {
        try
        {
            var fi = new FileInfo(_paths.Resolve(manifestPath));
            return fi.Exists ? fi.Length : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// On failure it returns crc 0 and size -1. Callers compare both values, and -1 never equals a
    /// non-negative entry size, so a failed read always counts as a mismatch.
    /// </summary>
    private uint SafeCrc(string path, out long size)
    {
        try
        {
            size = new FileInfo(path).Length;
            return Crc32Util.ComputeFile(path);
        }
        catch (Exception ex)
        {
            _log?.Warn("no se pudo leer " + path + " para CRC: " + ex.Message);
            size = -1;
            return 0;
        }
    }
}

public sealed class UpdateProgress
{
    public UpdatePhase Phase { get; set; }
    public string? CurrentFile { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public double BytesPerSecond { get; set; }
    public TimeSpan? Eta { get; set; }
    public int Errors { get; set; }
    public int Active { get; set; }

    /// <summary>
    /// Prefers bytes, clamped to 1; for example, 50 of 200 bytes gives 0.25. When no byte total is
    /// known it falls back to the file count (unclamped), and with neither it returns 0.
    /// </summary>
    public double Fraction => BytesTotal > 0 ? Math.Min(1.0, (double)BytesDone / BytesTotal) : (FilesTotal > 0 ? (double)FilesDone / FilesTotal : 0.0);
}

public sealed class ApplyError
{
    public ApplyError(ManifestEntry entry, ApplyErrorKind kind, string message)
    {
        Entry = entry;
        Kind = kind;
        Message = message;
    }

    public ManifestEntry Entry { get; }
    public ApplyErrorKind Kind { get; }
    public string Message { get; }
    public override string ToString() => Kind + " " + Entry.Path + ": " + Message;
}

public sealed class ApplyResult
{
    public int Applied { get; set; }
    public int Deleted { get; set; }
    public int Adopted { get; set; }
    public int Forgotten { get; set; }
    public List<ApplyError> Errors { get; } = new();
    public long NetworkBytes { get; set; }
    public TimeSpan Elapsed { get; set; }
    public List<string> DeletesIniRemoved { get; } = new();
    public bool Cancelled { get; set; }
    public bool SelfUpdatePending { get; set; }

    /// <summary>
    /// A cancelled run is never a success, even with no errors.
    /// </summary>
    public bool Success => !Cancelled && Errors.Count == 0;

    /// <summary>
    /// True when at least one error is of kind FileInUse.
    /// </summary>
    public bool HasFileInUse
    {
        get
        {
            foreach (ApplyError err in Errors)
            {
                if (err.Kind == ApplyErrorKind.FileInUse)
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// One log line with Spanish labels. Elapsed time is shown in seconds with one decimal, using
    /// the invariant culture.
    /// </summary>
    public string Summary() =>
        "aplicados=" + Applied + " borrados=" + Deleted + " adoptados=" + Adopted + " errores=" + Errors.Count
        + (Cancelled ? " CANCELADO" : "") + (SelfUpdatePending ? " selfUpdatePendiente" : "")
        + " red=" + UpdatePlan.FormatBytes(NetworkBytes) + " en " + Elapsed.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
}
