using System.Collections.Generic;
using Launcher.Core.State;
using Launcher.Core.Config;
using Launcher.Core.Lang;
using Launcher.Core.Protocol;

namespace Launcher.Core.Update {
    /// <summary>
    /// Outcome of a session — what drives the GUI's play/retry controls.
    /// </summary>
    public sealed class UpdateSessionResult {

        /// Overall outcome of the session.
        public SessionState State { get; set; }

        /// Structured failure cause.
        public SessionErrorCode ErrorCode { get; set; }

        /// Raw failure text. The localized text shown to the user lives in
        /// <see cref="ErrorText"/>. Use <see cref="SetError"/> to fill both.
        public string Error { get; set; }

        /// Localized, user-facing counterpart of <see cref="Error"/>.
        public UiText ErrorText { get; private set; }

        /// Whether the failure is transient and worth a Retry button.
        public bool CanRetry { get; set; }

        /// The loaded configuration.
        public ConfigLoadResult Config { get; set; }

        /// The resolved patch channel, or null if there is none.
        public PatchChannel Channel { get; set; }

        /// Channel-selection trail.
        public ChannelResolution Resolution { get; set; }

        /// Parsed remote manifest entries.
        public IReadOnlyList<ManifestEntry> Remote { get; set; }

        /// <summary>
        /// Counter filled in during the session; it is not read anywhere in this class.
        /// </summary>
        public int TranslateCount { get; set; }

        /// What the journal showed and what we did about it on entry.
        public JournalRecovery Recovery { get; set; }

        /// Non-fatal note from the package-adoption step; null when there's
        /// nothing worth surfacing.
        public string PkgNote { get; set; }

        /// The computed update plan.
        public UpdatePlan Plan { get; set; }

        /// The plan-application pass.
        public ApplyResult Apply { get; set; }

        /// The packed-package adoption pass.
        public PackedApplyResult PackedApply { get; set; }

        /// The package signature check.
        public PkgSignatureResult PkgSignature { get; set; }

        /// Number of files extracted out of the packed packages.
        public int PackedCount { get; set; }

        /// Re-verification of the channel against the manifest.
        public IntegrityResult Integrity { get; set; }

        /// <summary>
        /// Count of applied files reported alongside Apply; this class only stores it.
        /// </summary>
        public int AppliedCount { get; set; }

        /// The manifest host the session ultimately pulled from.
        public string MirrorUsed { get; set; }

        /// The outcome of the launcher's own self-update step this session.
        public SelfUpdateOutcome SelfUpdate { get; set; }

        /// True when the session ended in the restarting state with
        /// relaunch details available.
        public bool RestartRequired {
            // Both conditions must hold: a Restarting state with no relaunch details still reports
            // false, so callers never try to relaunch without a RelaunchInfo to act on.
            get { return State == SessionState.Restarting && Relaunch != null; }
        }

        /// The relaunch details used when <see cref="RestartRequired"/> is true.
        public RelaunchInfo Relaunch { get; set; }

        /// True when the plan reports the launcher executable in sync.
        public bool LauncherInSync {
            // A missing plan reads as not in sync rather than throwing, so this is safe to query
            // before planning has run or after an early failure.
            get { return Plan != null && Plan.LauncherExeInSync; }
        }

        /// Reason a launcher self-update did not happen; null when there
        /// was nothing to explain.
        public string SelfUpdateNotice { get; set; }

        /// Localized counterpart of <see cref="SelfUpdateNotice"/>.
        /// Filled by <see cref="SetSelfUpdateNotice"/>.
        public UiText SelfUpdateNoticeText { get; private set; }

        /// Set <see cref="Error"/> (raw) and <see cref="ErrorText"/>
        /// (localized) together from one source <see cref="UiText"/>, keeping
        /// the raw text and the user-facing text from diverging.
        public void SetError(UiText text) {
            // Assigning both from the same UiText keeps Error and ErrorText in agreement; writing
            // Error directly afterwards would let them drift apart.
            ErrorText = text;
            // Dereferences text, so a null argument throws here, after ErrorText has already been
            // overwritten with null.
            Error = text.Text;
        }

        /// Same shape as <see cref="SetError"/>, for
        /// <see cref="SelfUpdateNotice"/>/<see cref="SelfUpdateNoticeText"/>.
        public void SetSelfUpdateNotice(UiText text) {
            // Same pairing rule as SetError: the raw notice and its localized form always come
            // from one UiText.
            SelfUpdateNoticeText = text;
            // A null argument throws here too, leaving SelfUpdateNoticeText already cleared while
            // SelfUpdateNotice keeps its old value.
            SelfUpdateNotice = text.Text;
        }

        /// True when the Play button is usable.
        public bool IsPlayable { get { return State == SessionState.Ready; } }

        /// The active channel's sub path, or an empty string if there's no
        /// resolved channel.
        public string SubPath { get { return Channel?.SubPath ?? string.Empty; } }
    }
}
