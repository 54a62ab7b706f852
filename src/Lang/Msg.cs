/*
 * Builds every user-facing message as a UiText holding a table key, its argument values and a
 * plain text. Make fills the plain text from the Spanish table, loaded once on first use, so the
 * log stays in Spanish whatever the UI language. With keeps a plain text the caller already has.
 * The stored key and arguments let UiStrings.Tx render the same message later in the user's
 * language, falling back to the plain text when the key is absent or the string needs more values
 * than were stored.
 */
namespace Launcher.Core.Lang
{
    /// <summary>
    /// Los mensajes que el launcher muestra. Cada uno lleva la clave "msg.*" de las tablas, sus valores
    /// y el texto plano: el que pasa quien llama o, si no pasa ninguno, la cadena española (la del log).
    /// </summary>
    public static class Msg
    {
        /// <summary>
        /// Cache for Plain: null until the first message is built, then reused for every later
        /// call.
        /// </summary>
        private static UiStrings _plain;

        private static UiStrings Plain
        {
            // Loads Spanish with no override folder, so string files edited on disk never change
            // the log text; keys missing from the Spanish table come from English, as
            // UiLanguage.Load merges it first.
            get { return _plain ?? (_plain = UiLanguage.Load("es", null)); }
        }

        private static UiText Make(string key, params object[] args)
        {
            // Plain.F looks the key up and formats it with InvariantCulture. With no arguments the
            // template comes back unformatted, and a key absent from both tables yields the key
            // itself. A template asking for more values than given makes Format return null, which
            // the UiText constructor turns into an empty plain text.
            return new UiText(key, Plain.F(key, args), args);
        }

        private static UiText With(string text, string key, params object[] args)
        {
            // Nothing is formatted here: text becomes the plain text as given, and args only
            // travel along for later translation, so their order must match the placeholders of
            // the key's table string.
            return new UiText(key, text, args);
        }

        /// <summary>Megabytes con un decimal, como los muestran las cadenas ("{n:0.0} MB").</summary>
        private static double Mb(long bytes)
        {
            // Example: 1,572,864 bytes / 1,048,576 = 1.5, shown as "1.5 MB"; dividing by a double
            // keeps the fraction for sizes under a megabyte.
            return bytes / (1024.0 * 1024.0);
        }

        // ---- sesión ----
        public static UiText SessionBusy() { return Make("msg.sessionBusy"); }
        /// <summary>
        /// The text is both the plain text and the only stored value, so the table string can wrap
        /// it through {0} in any language.
        /// </summary>
        public static UiText Generic(string text) { return With(text, "msg.generic", text); }
        public static UiText Network(string error) { return Make("msg.network", error); }
        /// <summary>
        /// Only the key is stored, so the translated table string is shown as it stands while the
        /// log keeps the caller's text.
        /// </summary>
        public static UiText NeedLang(string text) { return With(text, "msg.needLang"); }
        public static UiText MaintenanceDefault() { return Make("msg.maintenanceDefault"); }
        public static UiText UpToDate(string summary) { return Make("msg.upToDate", summary); }
        /// <summary>
        /// Bytes become megabytes before being stored, so the table string receives the count and
        /// then a double; for 3 files totalling 5,242,880 bytes the values are 3 and 5.0.
        /// </summary>
        public static UiText DownloadingFiles(int count, long bytes) { return Make("msg.downloadingFiles", count, Mb(bytes)); }
        /// <summary>
        /// dir, need and free become the {0}, {1} and {2} values, with both sizes in megabytes.
        /// </summary>
        public static UiText NoDiskSpace(string text, string dir, long need, long free) { return With(text, "msg.noDiskSpace", dir, Mb(need), Mb(free)); }
        public static UiText PhaseRetrying() { return Make("msg.phaseRetrying"); }
        public static UiText PhaseDeleting() { return Make("msg.phaseDeleting"); }
        public static UiText PhaseFinalizing() { return Make("msg.phaseFinalizing"); }
        public static UiText FileInUse() { return Make("msg.fileInUse"); }
        public static UiText GameOpenUpdate(int count) { return Make("msg.gameOpenUpdate", count); }
        public static UiText GameOpenUpdateHung(int count) { return Make("msg.gameOpenUpdateHung", count); }
        public static UiText UpdateErrors(int count, string first) { return Make("msg.updateErrors", count, first); }
        public static UiText PackedBlocks(int count) { return Make("msg.packedBlocks", count); }
        public static UiText PkgFailed(int count, string first) { return Make("msg.pkgFailed", count, first); }
        /// <summary>
        /// A null reason becomes "?" so the string's placeholder still gets a value.
        /// </summary>
        public static UiText PkgRefused(string reason) { return Make("msg.pkgRefused", reason ?? "?"); }
        public static UiText PkgSignature(string text) { return With(text, "msg.pkgSignature"); }
        /// <summary>
        /// percent arrives already formatted as a string, not as a number.
        /// </summary>
        public static UiText PkgPaths(string text, int blocks, int rows, string percent) { return With(text, "msg.pkgPaths", blocks, rows, percent); }
        public static UiText PkgBlocks(string text, int notFound) { return With(text, "msg.pkgBlocks", notFound); }

        // ---- integridad ----
        public static UiText IntegrityOk() { return Make("msg.integrityOk"); }
        public static UiText IntegrityUnknown() { return Make("msg.integrityUnknown"); }
        public static UiText Integrity(string text, int count, string files) { return With(text, "msg.integrity", count, files); }
        public static UiText IntegrityTranslate(string text, string folders) { return With(text, "msg.integrityTranslate", folders); }

        // ---- autoactualización ----
        public static UiText SelfUpdateFiles(string names) { return Make("msg.selfUpdateFiles", names); }
        public static UiText SelfUpdateNextStart() { return Make("msg.selfUpdateNextStart"); }
        public static UiText SelfUpdateRestart(string message) { return Make("msg.selfUpdateRestart", message); }
        public static UiText SelfUpdateRelaunch(string message) { return Make("msg.selfUpdateRelaunch", message); }
        public static UiText SelfUpdateGaveUp(string message, int attempt) { return Make("msg.selfUpdateGaveUp", message, attempt); }
        public static UiText SelfUpdateFailed(string error) { return Make("msg.selfUpdateFailed", error); }
        public static UiText LoaderFailed(string error) { return Make("msg.loaderFailed", error); }
        /// <summary>
        /// A null message becomes empty so the placeholder still gets a value, as in PkgRefused.
        /// </summary>
        public static UiText Restarting(string message) { return Make("msg.restarting", message ?? string.Empty); }
        public static UiText DialogRestartFailed(string error) { return Make("msg.dialogRestartFailed", error); }
        /// <summary>
        /// Versions are stored as strings, current before required, with any extra value after
        /// them.
        /// </summary>
        public static UiText UpdateRequiredNoSelfUpdate(string text, string current, string required) { return With(text, "msg.updateRequiredNoSelfUpdate", current, required); }
        public static UiText UpdateRequiredNoManifest(string text, string current, string required, string error) { return With(text, "msg.updateRequiredNoManifest", current, required, error); }
        public static UiText UpdateRequiredNotPublished(string text, string current, string required) { return With(text, "msg.updateRequiredNotPublished", current, required); }
        public static UiText UpdateRequiredRelaunch(string text, string current, string required) { return With(text, "msg.updateRequiredRelaunch", current, required); }
        public static UiText UpdateRequiredGaveUp(string text, string current, string required, int attempt) { return With(text, "msg.updateRequiredGaveUp", current, required, attempt); }
        public static UiText UpdateRequiredFailed(string text, string current, string required, string error) { return With(text, "msg.updateRequiredFailed", current, required, error); }

        // ---- verificar ----
        public static UiText VerifyNothing() { return Make("msg.verifyNothing"); }
        public static UiText VerifyCancelled() { return Make("msg.verifyCancelled"); }
        /// <summary>
        /// The caller's summary is the plain text; only the checked count is stored for the
        /// translated string.
        /// </summary>
        public static UiText VerifyOk(string summary, int checkedCount) { return With(summary, "msg.verifyOk", checkedCount); }
        public static UiText VerifyShadowed(string summary, int checkedCount, int shadowed) { return With(summary, "msg.verifyShadowed", checkedCount, shadowed); }
        public static UiText VerifyPkgDamaged(string summary, int issues) { return With(summary, "msg.verifyPkgDamaged", issues); }

        // ---- idiomas ----
        public static UiText LangInvalid(string text, string code) { return With(text, "msg.langInvalid", code); }
        public static UiText LangMissing(string text, string folders) { return With(text, "msg.langMissing", folders); }
        public static UiText LangRestart(string text) { return With(text, "msg.langRestart"); }

        // ---- jugar ----
        public static UiText PlayBusy() { return Make("msg.playBusy"); }
        public static UiText PlayNotReady(string state) { return Make("msg.playNotReady", state); }
        public static UiText PlayNeedBoth() { return Make("msg.playNeedBoth"); }
        public static UiText PlayBadServer(string error) { return Make("msg.playBadServer", error); }
        public static UiText PlayWriteFailed(string error) { return Make("msg.playWriteFailed", error); }
        public static UiText BadUser(string reason) { return Make("msg.badUser", reason); }
        public static UiText BadPassword(string reason) { return Make("msg.badPassword", reason); }
        public static UiText LaunchNotFound(string exePath) { return Make("msg.launchNotFound", exePath); }
        public static UiText LaunchUacCancelled() { return Make("msg.launchUacCancelled"); }
        public static UiText LaunchFailed(string text, string error) { return With(text, "msg.launchFailed", error); }

        // ---- ajustes del cliente ----
        public static UiText SettingNotAllowed(string key) { return Make("msg.settingNotAllowed", key); }
        public static UiText SettingEmpty(string key) { return Make("msg.settingEmpty", key); }
        public static UiText SettingNotNumber(string key, string value) { return Make("msg.settingNotNumber", key, value); }
        public static UiText SettingNotInteger(string key, string value) { return Make("msg.settingNotInteger", key, value); }
        /// <summary>
        /// Limits arrive as strings and are shown exactly as the caller formatted them; the order
        /// is key, min, max, value.
        /// </summary>
        public static UiText SettingOutOfRange(string key, string min, string max, string value) { return Make("msg.settingOutOfRange", key, min, max, value); }
        public static UiText SettingsInvalidJson() { return Make("msg.settingsInvalidJson"); }
        public static UiText SettingsMissingFile() { return Make("msg.settingsMissingFile"); }
    }
}
