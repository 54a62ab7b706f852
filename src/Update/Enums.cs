namespace Launcher.Core.Update
{
    /// <summary>Estado de una sesión de actualización, tal como lo ve la UI.</summary>
    public enum SessionState
    {
        Idle,
        CheckingConfig,
        CheckingVersion,
        Planning,
        Planned,
        Downloading,
        Applying,
        SelfUpdating,
        Restarting,
        CheckingIntegrity,
        Verifying,
        Ready,
        UpToDate,
        Cancelled,
        Error,
        IntegrityFailed,
        Maintenance,
        UpdateRequired
    }

    /// <summary>Categoría del error con que termina una sesión; None cuando no hubo error.</summary>
    public enum SessionErrorCode
    {
        None,
        Unexpected,
        Usage,
        Network,
        DiskSpace,
        FileInUse,
        Update,
        UpdateRequired,
        Integrity,
        Maintenance,
        Cancelled
    }

    /// <summary>Fase de la aplicación de un plan.</summary>
    public enum UpdatePhase
    {
        Preparing,
        Index,
        Downloading,
        Retrying,
        Deleting,
        Finalizing,
        SelfUpdate,
        Done
    }

    /// <summary>Qué hace el plan con una entrada.</summary>
    public enum PlanAction
    {
        Download,
        DownloadPacked,
        Delete,
        Skip,
        SelfUpdate
    }

    /// <summary>Tipo de fallo al aplicar una entrada.</summary>
    public enum ApplyErrorKind
    {
        FileInUse,
        DownloadNotFound,
        DownloadNetwork,
        Network,
        HttpStatus,
        Io,
        CrcMismatch
    }

    public enum IntegrityStatus
    {
        Ok,
        Failed,
        Unknown
    }

    public enum IntegrityItemStatus
    {
        Ok,
        Missing,
        Mismatch,
        Unreadable
    }

    /// <summary>Resultado de un intento de autoactualización.</summary>
    public enum SelfUpdateOutcomeKind
    {
        NotNeeded,
        LoaderApplied,
        ExeApplied,
        ExeAppliedNoRelaunch,
        DryRunOk,
        Deferred,
        Blocked,
        Failed
    }

    /// <summary>Problema de una entrada del pkg.idx en la verificación profunda.</summary>
    public enum PkgIssueKind
    {
        PkgFileMissing,
        Corrupto
    }

    /// <summary>Comparación del pkg.idx local con el pkg_idx.sig del canal.</summary>
    public enum PkgSignatureState
    {
        Match,
        Mismatch,
        NoRemote,
        NoLocal,
        Unparsable,
        DifferentButPatched
    }
}
