using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Launcher.Core;
using Launcher.Core.Config;
using Launcher.Core.Diag;
using Launcher.Core.Game;
using Launcher.Core.Lang;
using Launcher.Core.State;
using Launcher.Core.Update;
using Launcher.Core.Web;
using Microsoft.Web.WebView2.Core;

namespace Launcher.UI.Bridge
{
    public sealed class LauncherController
    {
        public const int StatusPollMs = 30000;

        private readonly LaunchOptions _options;
        private readonly SynchronizationContext _sync;
        private readonly Log _log;
        private readonly ClientPaths _paths;
        private readonly CredentialStore _creds;
        private readonly Action _requestClose;
        private UpdateSession _session;
        private CancellationTokenSource _cts;
        private Task _run;
        private UpdateSessionResult _last;
        private UpdateProgress _lastProgress;
        private string _rootPathInUse;
        private string _configuredRootInUse;
        private bool _autoStarted;
        private bool _autoVerified;
        private bool _launching;
        private bool _webDataStarted;
        private ConfigSource? _webDataConfigSource;
        private System.Windows.Forms.Timer _statusTimer;
        private CancellationTokenSource _webCts;
        private bool _statusBusy;
        private bool _newsBusy;
        private Action _afterStop;
        private System.Windows.Forms.Timer _clientsWatch;

        public LauncherController(LaunchOptions options, Log log, Action requestClose)
        {
            _options = options;
            _log = log;
            _requestClose = requestClose;
            // Constructed off the UI thread there is no current context, so a fresh
            // WindowsFormsSynchronizationContext is used; every OnUi callback is marshalled
            // through this one context.
            _sync = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            _paths = LauncherPaths.Default;
            _creds = CredentialStore.Default;

            Prefs = LauncherPrefs.Load(_paths.PrefsFile);
            // A language saved for a retired channel is replaced once here and persisted straight
            // away, so the warning is not logged again on the next start.
            var migratedLang = Prefs.MigrateLang();
            if (migratedLang != null)
            {
                _log.Warn("prefs: idioma '" + migratedLang + "' ya no existe (canal retirado): se migra a '" + Prefs.Lang + "'");
                // A failed save of the migration only warns: the migrated value still applies in
                // memory for this run.
                try { Prefs.Save(_paths.PrefsFile); }
                catch (Exception ex) { _log.Warn("prefs: no se pudo guardar la migración de idioma: " + ex.Message); }
            }
            // Command-line overrides win over saved prefs but are only taken when valid; an
            // invalid code leaves the saved language untouched.
            if (_options.Lang != null && LangIni.IsValidCode(_options.Lang))
                Prefs.Lang = _options.Lang.ToLowerInvariant();
            // KeepOpen on the command line can only switch the preference on, never off.
            if (_options.KeepOpen)
                Prefs.KeepOpenAfterLaunch = true;
            if (_options.UiLang != null && UiStrings.IsSupported(_options.UiLang))
                Prefs.UiLang = _options.UiLang.ToLowerInvariant();
            // A null UiLang preference means automatic, so the effective UI language falls back to
            // the current UI culture.
            UiLang = UiStrings.Resolve(Prefs.UiLang, CultureInfo.CurrentUICulture);
            App.UiLang = UiLang;

            State = SessionState.Idle;
        }

        // ---------- Estado observable ----------

        public LauncherPrefs Prefs { get; }
        public ConfigLoadResult Config { get; private set; }

        public SessionState State { get; private set; }
        public string StateDetail { get; private set; }
        public UiText StateDetailText { get; private set; }
        public bool IsRunning
        {
            // A session counts as running only while its task exists and has not completed; Verify
            // and Repair share this same task slot, so only one of them runs at a time.
            get { return _run != null && !_run.IsCompleted; }
        }
        public bool Launched { get; private set; }
        public int LaunchedPid { get; private set; }
        public string UiLang { get; private set; }
        public NewsResult News { get; private set; }
        public ServerStatus Status { get; private set; }
        public VerifyResult LastVerify { get; private set; }

        public UpdateProgress LastProgress { get { return _lastProgress; } }
        public UpdateSessionResult LastResult { get { return _last; } }

        /// <summary>Configuración efectiva: la del canal o, si nunca se cargó, la embebida.</summary>
        public LauncherConfig EffectiveConfig
        {
            // The embedded config is reloaded on every access while no channel config has been
            // loaded; SafeEmbedded never throws and returns an empty config if loading fails.
            get { return Config?.Config ?? SafeEmbedded(); }
        }

        public string NewsImageDir
        {
            get { return Path.Combine(_paths.StateDir, NewsClient.ImageDirName); }
        }

        // ---------- Eventos (siempre a la UI) ----------
        public event Action<object> Message;
        public event Action<SessionState, UiText, bool, bool> StateChanged;
        public event Action<UpdateProgress> ProgressChanged;
        public event Action<string, UiText, bool> ErrorRaised;
        public event Action InfoChanged;
        public event Action<int, bool, int> GameLaunched;       // (pid, keepOpen, clientes ya abiertos)
        public event Action<string> LogLine;
        public event Action<NewsResult> NewsChanged;
        public event Action<ServerStatus> StatusChanged;
        public event Action<string> UiLangChanged;
        public event Action<VerifyResult, UiText> VerifyFinished; // resultado e i18n del error
        public event Action<string, UiText> NoticeRaised;   // (código, i18n)
        public event Action<UiText> RestartPending;         // la UI cierra la ventana

        /// <summary>
        /// Self-test only updates when SelfTestPlay is also set, and Demo never updates.
        /// </summary>
        public bool AllowUpdate { get { return (!_options.SelfTest || _options.SelfTestPlay) && !_options.Demo; } }
        /// <summary>Si esta versión se actualiza a sí misma antes de parchear (y se rebota si lo hace).</summary>
        public bool AllowSelfUpdate
        {
            // Self-update is also refused in a screenshot run, on top of the AllowUpdate rules.
            get { return AllowUpdate && !_options.SelfTest && !_options.Demo && _options.Screenshot == null; }
        }
        /// <summary>Aviso no bloqueante de la autoactualización (se pinta en la barra de estado).</summary>
        public string SelfUpdateNotice { get; private set; }
        public UiText SelfUpdateNoticeText { get; private set; }
        /// <summary>Pedir las noticias y el estado del servidor por Internet. El autotest simple sale de
        /// espaldas a la red por completo: ni pedidos, ni caché escrita, ni noticias, ni estado.</summary>
        public bool AllowWebData
        {
            get { return !_options.SelfTest && !_options.Demo; }
        }

        private void Post(object msg)
        {
            // A throwing Message subscriber is logged and swallowed so a broken page handler
            // cannot stop state updates.
            try { if (Message != null) Message(msg); }
            catch (Exception ex) { _log.Warn("post: " + ex.Message); }
        }

        private void OnUi(Action a)
        {
            // Post is asynchronous: the action runs later on the UI thread and its exceptions are
            // logged instead of escaping the message loop.
            _sync.Post(delegate(object _)
            {
                try { a(); }
                catch (Exception ex) { _log.Error("ui callback", ex); }
            }, null);
        }

        // ---------- Ciclo de actualización ----------

        public void OnPageReady()
        {
            // The info snapshot is sent on every page load, including reloads, even though the
            // update itself starts only once.
            Post(BuildInfo("info"));

            // Las noticias y el estado arrancan antes de que el idioma exista (pasa siempre en el asistente
            // de primera vez): así el panel y el estado ya están pintados cuando tarda en elegirse.
            if (_autoStarted || !AllowUpdate || Prefs.Lang == null)
                StartWebData();

            // A page reload must not start a second check, so the auto-start runs only on the
            // first OnPageReady.
            if (_autoStarted)
                return;
            _autoStarted = true;
            if (!AllowUpdate)
                return;

            // With no language chosen the page is asked to pick one; the update starts later from
            // SetLang.
            if (Prefs.Lang == null)
            {
                SetState(SessionState.Idle, Msg.NeedLang("elige un idioma"));
                Post(new { type = "needLang" });
                return;
            }
            StartUpdate();
        }

        /// <summary>Lanza/reanuda comprobar+actualizar. false si ya hay una sesión en curso.</summary>
        public bool StartUpdate()
        {
            if (!AllowUpdate)
            {
                PostError("selftest", UiText.Raw("el autotest simple no actualiza"), false);
                return false;
            }
            // Returning false while running lets callers tell a refused start from a started one
            // without raising an error.
            if (IsRunning)
                return false;
            if (Prefs.Lang == null)
            {
                PostError("lang", Msg.NeedLang("elige un idioma primero"), false);
                return false;
            }
            var opts = new UpdateSessionOptions
            {
                Lang = Prefs.Lang,
                UiLang = UiLang,
                Mirrors = _options.Mirrors.Count > 0 ? _options.Mirrors : null,
                NoRemoteConfig = _options.NoRemoteConfig,
                Config = Config,
                Concurrency = Prefs.Concurrency,
                LimitKbps = Prefs.LimitKbps,
                SkipUpdate = _options.NoUpdate,
                BypassMaintenance = _options.AutoPlay,
                SelfUpdate = SelfUpdateContext()
            };
            return Run(opts);
        }

        private SelfUpdateOptions SelfUpdateContext()
        {
            // Null means the session does not try to update the launcher itself.
            if (!AllowSelfUpdate) return null;
            return new SelfUpdateOptions
            {
                ExePath = _paths.LauncherExeFile,
                OriginalArgs = _options.RawArgs,
                NoReborn = _options.NoReborn,
                PrepareRelaunch = true
            };
        }

        /// <summary>Verificar/Reparar: recalcula el plan y obliga a bajar y aplicar lo que no cuadra.</summary>
        public bool Repair(ISet<string> forceKeys = null)
        {
            if (!AllowUpdate || IsRunning)
                return false;
            if (Prefs.Lang == null)
            {
                PostError("lang", Msg.NeedLang("elige un idioma primero"), false);
                return false;
            }
            var opts = new UpdateSessionOptions
            {
                Lang = Prefs.Lang,
                Mirrors = _options.Mirrors.Count > 0 ? _options.Mirrors : null,
                NoRemoteConfig = _options.NoRemoteConfig,
                Config = Config,
                Concurrency = Prefs.Concurrency,
                LimitKbps = Prefs.LimitKbps,
                UiLang = UiLang,
                BypassMaintenance = _options.AutoPlay,
                SelfUpdate = SelfUpdateContext(),
                // Si la última comprobación dio el Translate por fallido, se revalidan sus sueltos.
                RevalidateLooseTranslate = _last?.Integrity?.TranslateFailed ?? false
            };
            // Failed keys from the last integrity check and the caller's keys are merged as an
            // ordinal set, so a key listed by both is forced once.
            var forced = new HashSet<string>(StringComparer.Ordinal);
            if (_last?.Integrity?.FailedKeys is IReadOnlyList<string> fk)
                foreach (var k in fk) forced.Add(k);
            if (forceKeys != null)
                foreach (var k in forceKeys) forced.Add(k);
            // ForceKeys stays null when there is nothing to force, so a repair with no known
            // failures behaves like a plain check.
            if (forced.Count > 0) opts.ForceKeys = forced;
            return Run(opts);
        }

        private bool Run(UpdateSessionOptions opts)
        {
            // A pending auto-retry watch must stop before a new session starts, or its timer could
            // start another session on top of this one.
            StopClientsWatch();
            _cts = new CancellationTokenSource();
            var session = new UpdateSession(_paths, opts, _log);
            _session = session;
            // A pin set by the caller is kept; otherwise the saved channel pin applies.
            if (opts.PinnedChannel == null)
                opts.PinnedChannel = Prefs.Channel;
            // Calificar integridad y overlay desde el canal efectivo de ESTA corrida: el mirror dueño de un
            // pin inválido no es el del efectivo.
            _configuredRootInUse = opts.ChannelRootPath
                ?? (opts.Lang != null ? EffectiveConfig.ChannelFor(opts.Lang, opts.PinnedChannel) : null);
            // Starts equal to the configured root and is replaced by the root the session actually
            // used once it finishes.
            _rootPathInUse = _configuredRootInUse;
            // Progress from the previous run is cleared so GetStateJson does not show stale
            // numbers before the first report.
            _lastProgress = null;

            // Session events fire on worker threads; each one is re-posted to the UI thread before
            // it touches controller state.
            session.StateChanged += (s, d) => OnUi(() => SetState(s, d));
            session.Info += line => OnUi(() => PostLog(line));
            session.ConfigLoaded += cfg => OnUi(() =>
            {
                Config = cfg;
                Post(BuildInfo("info"));
                if (InfoChanged != null) InfoChanged();
                // La config cargada sustituye a la embebida: las noticias y el estado se re-piden desde ella
                // (URLs propias del deploy). Al mismo origen no se repite.
                if (!_webDataStarted || (_webDataConfigSource != cfg.Source))
                    StartWebData(force: true);
            });

            // Progress<T> is created on the UI thread, so it posts its callback back to the
            // captured context.
            var progress = new Progress<UpdateProgress>(p =>
            {
                _lastProgress = p;
                PostProgress(p);
            });

            var ct = _cts.Token;
            _run = Task.Run(async delegate
            {
                // ConfigureAwait(false) keeps the session off the UI thread; only the result is
                // posted back with OnUi.
                var result = await session.RunAsync(progress, ct).ConfigureAwait(false);
                OnUi(() => OnSessionFinished(result));
            });
            return true;
        }

        private void OnSessionFinished(UpdateSessionResult r)
        {
            // The session task may not have completed yet: it is done, so it no longer runs.
            _run = null;
            _last = r;
            // A session that ended without a config keeps the previous one rather than clearing
            // it.
            if (r.Config != null) Config = r.Config;
            if (r.Channel != null) _rootPathInUse = r.Channel.RootPath;
            SelfUpdateNotice = r.SelfUpdateNotice;
            // Falls back to a raw text built from the plain notice, so the UI always has a UiText
            // when a notice exists.
            SelfUpdateNoticeText = r.SelfUpdateNoticeText
                ?? (r.SelfUpdateNotice != null ? UiText.Raw(r.SelfUpdateNotice) : null);

            Post(BuildInfo("info"));
            if (InfoChanged != null) InfoChanged();

            // These four end states are the ones reported to the page as errors.
            if (r.State == SessionState.Error || r.State == SessionState.IntegrityFailed
                || r.State == SessionState.Maintenance || r.State == SessionState.UpdateRequired)
            {
                PostError(r.ErrorCode.ToString(), r.ErrorText ?? UiText.Raw(r.Error ?? r.State.ToString()), r.CanRetry);
                // Antes de pedir VolverAComprobar (que el juego vuelve a reventar), mira quién retiene el
                // archivo: si son solo restos del propio juego (su popup Update/Error), los cierra y reanuda
                // solo. Evita el bucle error→reintento→popup que dejó el servidor sin abrir.
                if (r.ErrorCode == SessionErrorCode.FileInUse) WatchClientsThenRetry();
            }

            // Once a restart is pending nothing else runs for this result: no notice, no web
            // refresh, no auto-play.
            if (r.RestartRequired)
            {
                // El relanzamiento queda pendiente y se hace DESPUÉS de cerrar la ventana.
                App.PendingRelaunch = r.Relaunch;
                _log.Info("self-update: reinicio pendiente → " + r.Relaunch?.ToString());
                Post(new
                {
                    type = "restart",
                    message = r.SelfUpdate?.Message,
                    relaunch = r.Relaunch?.ToString(),
                });
                RestartPending?.Invoke(Msg.Restarting(r.SelfUpdate?.Message));
                // The 900 ms delay lets the page show the restart message before the window
                // closes.
                var closeTimer = new System.Windows.Forms.Timer { Interval = 900 };
                closeTimer.Tick += delegate { closeTimer.Stop(); _requestClose(); };
                closeTimer.Start();
                // El proceso no sigue: se libera a quien esperaba el paro.
                var pendingStop = _afterStop;
                // The stop callback is cleared before it is invoked, so it runs exactly once even
                // if another path also checks _afterStop.
                if (pendingStop != null) { _afterStop = null; pendingStop(); }
                return;
            }
            if (r.SelfUpdateNotice != null)
            {
                _log.Warn("self-update aviso: " + r.SelfUpdateNotice);
                var noticeText = SelfUpdateNoticeText ?? UiText.Raw(r.SelfUpdateNotice);
                Post(new { type = "notice", code = "selfUpdate", message = r.SelfUpdateNotice, key = noticeText.Key, args = noticeText.Args });
                NoticeRaised?.Invoke("selfUpdate", noticeText);
            }

            // Si la config online llegó tarde (fallo verificable) se re-piden igual.
            if (_webDataStarted && Config != null && _webDataConfigSource != Config.Source)
                StartWebData(force: true);

            // Auto-play fires only once, on the first ready result with no launch yet.
            if (r.State == SessionState.Ready && _options.AutoPlay && !Launched)
            {
                string user = _options.Account, pass = _options.Password;
                // Account and password from the command line are only used as a pair; if either is
                // missing, the saved login replaces both.
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(pass))
                {
                    var saved = _creds.Load();
                    if (saved != null) { user = saved.User; pass = saved.Password; }
                }
                // Remember stays on only if the preference was already on and there is a user;
                // Play clears the saved login otherwise.
                Play(user ?? string.Empty, pass ?? string.Empty, Prefs.RememberLogin && !string.IsNullOrEmpty(user));
            }
            // --verify runs one verify, on the first ready result only.
            if (r.State == SessionState.Ready && _options.Verify && !_autoVerified)
            {
                _autoVerified = true;
                Verify();
            }
            // El parcheo terminó o falló: liberar a la ventana para que cierre si toca.
            var stopped = _afterStop;
            if (stopped != null) { _afterStop = null; stopped(); }
        }

        /// <summary>
        /// El reparador cerró en error por archivos en uso. Si el único retenedor son los clientes del
        /// propio juego (restos de su popup «Update/Error»), espera a que se cierren y reanuda solo: antes el
        /// usuario entraba en bucle «Volver a comprobar → popup → error». Vigila mientras el estado es de
        /// error y no reanuda si ya no hay error o el usuario inició otra comprobación.
        /// </summary>
        private void WatchClientsThenRetry()
        {
            StopClientsWatch();
            // Solo si de verdad quedan clientes con ese nombre abiertos AHORA: si ya no, el reintento normal
            // bastará y no hace falta vigilar.
            string exe = EffectiveConfig.Game.Exe;
            // The client is looked up by exe name inside the game directory only.
            if (GameLauncher.FindRunning(_paths.GameDir, exe).Count == 0)
                return;

            // Polls every 3 s on the UI thread (a Forms timer), so the state checks inside the
            // tick do not race with SetState.
            var t = new System.Windows.Forms.Timer { Interval = 3000 };
            t.Tick += delegate
            {
                // Any state other than Error, such as a manual retry or a new session, ends the
                // watch without retrying.
                if (IsRunning || State != SessionState.Error)
                {
                    StopClientsWatch(); // ya hay otra comprobación o el problema se resolvió: no salta nada
                    return;
                }
                if (GameLauncher.FindRunning(_paths.GameDir, exe).Count > 0)
                    return; // siguen vivos: se sigue esperando
                StopClientsWatch();
                _log.Info("update: ya no quedan clientes abiertos en " + _paths.GameDir + "; se reanuda solo");
                StartUpdate();
            };
            _clientsWatch = t;
            t.Start();
        }

        private void StopClientsWatch()
        {
            // The field is cleared before the timer is stopped, so a tick already queued sees no
            // watch and the method can be called again safely.
            var t = _clientsWatch;
            _clientsWatch = null;
            if (t == null) return;
            t.Stop();
            t.Dispose();
        }

        public bool CancelUpdate()
        {
            // Only sessions started through _cts can be cancelled; returns false when nothing is
            // running.
            if (!IsRunning || _cts == null)
                return false;
            // Cancel can throw if the source was disposed or a callback throws; shutdown must go
            // on regardless.
            try { _cts.Cancel(); } catch { }
            return true;
        }

        /// <summary>
        /// Cierre en frío: para el estado en vivo y una sesión en marcha (comprobar/reparar/verificar) y,
        /// SOLO después de que pare de verdad, ejecuta <paramref name="then"/>. Devuelve true si había algo
        /// que parar (el llamador NO cierra: lo hace <paramref name="then"/> al terminar, en el ui thread) o
        /// false si ya estaba parado (el llamador puede ejecutar <paramref name="then"/> ya).
        /// </summary>
        public bool StopAndThen(Action then)
        {
            // Web requests and the status poll stop even when no session is running, so the timer
            // cannot fire during shutdown.
            try { _webCts?.Cancel(); } catch { }
            _statusTimer?.Stop();
            StopClientsWatch();
            if (!IsRunning)
                return false;
            // The callback is stored before cancelling; OnSessionFinished or the verify
            // continuation invokes it on the UI thread once the task really ends.
            _afterStop = then;
            CancelUpdate();
            return true;
        }

        private void SetState(SessionState s, UiText detail)
        {
            State = s;
            StateDetail = detail == null ? null : detail.Text;
            StateDetailText = detail;
            // canRetry comes from the last finished session, not from the state being set.
            bool retryable = _last != null && _last.CanRetry;
            Post(new
            {
                type = "state",
                value = s.ToString(),
                detail = detail == null ? null : detail.Text,
                key = detail == null ? null : detail.Key,
                args = detail == null ? null : detail.Args,
                canRetry = retryable,
                running = IsRunning
            });
            // IsRunning is read when the event fires; while a session task is alive it reports
            // true even for its own final states.
            if (StateChanged != null) StateChanged(s, detail, retryable, IsRunning);
        }

        private void PostError(string code, UiText message, bool canRetry)
        {
            // The same error goes to the page (JSON message) and to native subscribers.
            Post(new { type = "error", code = code, message = message.Text, key = message.Key, args = message.Args, canRetry = canRetry });
            if (ErrorRaised != null) ErrorRaised(code, message, canRetry);
        }

        /// <summary>Rechazo controlado: ok:false, el texto en error y el i18n en key/args; code opcional,
        /// corto y estable.</summary>
        private static object Refusal(UiText text, string code = null)
        {
            // ok:false always travels with the plain text and its i18n key and args, so the page
            // can show a message in either form.
            return new
            {
                ok = false,
                error = text.Text,
                key = text.Key,
                args = text.Args,
                code = code,
            };
        }

        private void PostLog(string line)
        {
            Post(new { type = "log", line = line });
            if (LogLine != null) LogLine(line);
        }

        private void PostProgress(UpdateProgress p)
        {
            Post(ProgressMessage(p));
            if (ProgressChanged != null) ProgressChanged(p);
        }

        private static object ProgressMessage(UpdateProgress p, string phaseOverride = null)
        {
            return new
            {
                type = "progress",
                phase = phaseOverride ?? p.Phase.ToString(),
                current = p.CurrentFile,
                done = p.FilesDone,
                total = p.FilesTotal,
                bytes = p.BytesDone,
                bytesTotal = p.BytesTotal,
                bps = p.BytesPerSecond,
                eta = p.Eta.HasValue ? (long)p.Eta.Value.TotalSeconds : -1L,
                fraction = p.Fraction,
                active = p.Active,
                errors = p.Errors,
            };
        }

        // ---------- Verificar / Reparar ----------

        public bool Verify()
        {
            if (!AllowUpdate || IsRunning)
                return false;

            // A new token source without disposing the old one; CancelUpdate and StopAndThen act
            // on this one while verify runs.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _lastProgress = null;
            // The state is set before the task starts, so IsRunning and the Verifying state show
            // up together.
            SetState(SessionState.Verifying, null);
            // Progress<T> is created here, on the UI thread, so its callbacks come back to it.
            var vProgress = new Progress<PlanProgress>(pp =>
            {
                var up = new UpdateProgress
                {
                    Phase = UpdatePhase.Preparing,
                    FilesDone = pp.Checked,
                    FilesTotal = pp.Total,
                    CurrentFile = pp.Current,
                };
                _lastProgress = up;
                // Verify progress reuses the Preparing phase internally but is labelled
                // Verifying for the page.
                Post(ProgressMessage(up, "Verifying"));
                if (ProgressChanged != null) ProgressChanged(up);
            });

            _run = Task.Run(delegate
            {
                VerifyResult result = null;
                PackedVerifyResult packedResult = null;
                UiText error = null;
                try
                {
                    var applied = AppliedManifest.Load(_paths, _log);
                    Launcher.Core.Pkg.PkgIndex index = null;
                    // A missing or unreadable pkg.idx leaves the index null, which skips the
                    // packed check and has the loose check run without an index.
                    if (File.Exists(_paths.PkgIndexFile))
                    {
                        try { index = Launcher.Core.Pkg.PkgIndex.Load(_paths.PkgIndexFile); }
                        catch (Exception e) { _log.Warn("verify: pkg.idx ilegible: " + e.Message); }
                    }
                    // Dos capas por separado: lo empaquetado de los .pkg (lo que hay en pkg.idx) se verifica
                    // releyendo su contenido por rango; lo suelto (y el Translate, siempre suelto) por manifest.
                    var packed = PackedManifest.Load(_paths, _log);
                    // Packed entries are checked only if the manifest has some and an index
                    // loaded.
                    if (packed.Count > 0 && index != null)
                    {
                        packedResult = PackedVerifier.Run(_paths.GameDir, index, packed.Entries.Values, vProgress, ct);
                        _log.Info("verify: " + packedResult.Summary());
                        foreach (var line in packedResult.Lines) _log.Info(line);
                    }
                    if (applied.Count == 0)
                    {
                        // Nothing to verify is an error only when neither layer ran.
                        if (packedResult == null) error = Msg.VerifyNothing();
                    }
                    else
                    {
                        var langIniName = (Config?.Config ?? SafeEmbedded()).Game.LangIni;
                        result = LooseVerifier.Run(_paths, applied, index, vProgress, ct, langIniName);
                        _log.Info("verify: " + result.Summary());
                        foreach (var line in result.Lines) _log.Info(line);
                    }
                }
                catch (Exception e)
                {
                    _log.Error("verify", e);
                    // An exception is reported as a generic error; the results already collected
                    // are still shown.
                    error = Msg.Generic(e.Message);
                }

                OnUi(delegate
                {
                    // The verify task is finished but may not have completed yet, so _run is
                    // cleared by hand; otherwise IsRunning would make Repair refuse and the final
                    // state would still render as running.
                    _run = null;
                    LastVerify = result;
                    bool packedBroken = packedResult != null && !packedResult.AllOk;
                    bool packedDead = packedResult != null && packedResult.HasUnrepairable;
                    string packedSummary = packedResult == null ? string.Empty : (" | " + packedResult.Summary());
                    // Cancellation in either layer wins over any damage found.
                    if ((result != null && result.Cancelled) || (packedResult != null && packedResult.Cancelled))
                    {
                        SetState(SessionState.Cancelled, Msg.VerifyCancelled());
                    }
                    else if ((result != null && !result.AllOk) || packedBroken)
                    {
                        // La reparación pasa por el parcheador normal: fuerza a bajar y aplicar justo lo listado.
                        var repairKeys = result != null ? result.RepairKeys : new HashSet<string>(StringComparer.Ordinal);
                        if (packedResult != null)
                            foreach (var k in packedResult.RepairKeys) repairKeys.Add(k);
                        // Example: 120 loose and 30 packed entries checked gives checked_ = 150.
                        Post(new
                        {
                            type = "verify",
                            ok = false,
                            checked_ = (result?.Checked ?? 0) + (packedResult?.Checked ?? 0),
                            repair = repairKeys.Count,
                            summary = (result != null ? result.Summary() : "sin sueltos que verificar") + packedSummary,
                            unrepairable = (result != null && result.HasUnrepairable) || packedDead,
                            pkgIssues = result?.PkgIssues.Count ?? 0,
                            shadowed = result?.ShadowedByPkg.Count ?? 0,
                        });
                        if (VerifyFinished != null) VerifyFinished(result, null);
                        // The pending stop is not released here when Repair runs a new session:
                        // OnSessionFinished releases it.
                        if (Repair(repairKeys)) return;
                        // Repair refused (no game language yet): verify is over all the same.
                        SetState(SessionState.Idle, Msg.NeedLang("elige un idioma primero"));
                    }
                    else
                    {
                        bool unrepairable = (result != null && result.HasUnrepairable) || packedDead;
                        Post(new
                        {
                            type = "verify",
                            ok = (result != null || packedResult != null) && !unrepairable,
                            checked_ = (result?.Checked ?? 0) + (packedResult?.Checked ?? 0),
                            repair = 0,
                            summary = (result?.Summary() ?? string.Empty) + packedSummary,
                            error = error == null ? null : error.Text,
                            key = error == null ? null : error.Key,
                            args = error == null ? null : error.Args,
                            unrepairable = unrepairable,
                            pkgIssues = result?.PkgIssues.Count ?? 0,
                            shadowed = result?.ShadowedByPkg.Count ?? 0,
                        });
                        if (VerifyFinished != null) VerifyFinished(result, error);
                        // El resultado se queda en el panel; la barra vuelve al estado de la última comprobación.
                        var last = _last?.State ?? SessionState.Idle;
                        SetState(last == SessionState.Verifying ? SessionState.Idle : last, VerifyDetail(result, packedResult, packedSummary, error, unrepairable));
                    }
                    var pendingStop = _afterStop;
                    if (pendingStop != null) { _afterStop = null; pendingStop(); }
                });
            });
            return true;
        }

        private static UiText VerifyDetail(VerifyResult loose, PackedVerifyResult packed, string packedSummary, UiText error, bool pkgBad)
        {
            // With neither layer run, only the error (possibly null) is shown.
            if (loose == null && packed == null) return error;
            // With no loose result the packed summary is used without the " | " prefix.
            string summary = loose != null ? loose.Summary() + packedSummary : packed.Summary();
            int checkedNow = (loose?.Checked ?? 0) + (packed?.Checked ?? 0);
            // Damaged packages take precedence over shadowed loose files.
            if (pkgBad) return Msg.VerifyPkgDamaged(summary, loose?.PkgIssues.Count ?? 0);
            int shadowed = loose?.ShadowedByPkg.Count ?? 0;
            return shadowed > 0 ? Msg.VerifyShadowed(summary, checkedNow, shadowed) : Msg.VerifyOk(summary, checkedNow);
        }

        // ---------- Idiomas ----------

        /// <summary>
        /// Los idiomas disponibles son los que el manifiesto anuncia (patch.channels): el launcher nunca
        /// inventa un código ni elige un cliente. Sin config online, la embebida. La lista se sanea con
        /// <see cref="LangIni.FilterSupported"/>.
        /// </summary>
        public IReadOnlyList<string> Langs
        {
            get
            {
                var cfg = Config?.Config ?? SafeEmbedded();
                // Only channels announced by the config and accepted by FilterSupported are
                // offered.
                return LangIni.FilterSupported(cfg.Patch.Channels.Keys);
            }
        }

        private static LauncherConfig SafeEmbedded()
        {
            // Any failure to load the embedded config yields an empty config instead of an
            // exception.
            try { return ConfigLoader.LoadEmbedded(); }
            catch { return new LauncherConfig(); }
        }

        /// <summary>
        /// Cambia el idioma del cliente. Valida contra el manifiesto (sin cliente inventado).
        /// Devuelve {ok, lang, reload, recheck, clientOpen, file, missingTranslate}.
        /// </summary>
        public string SetLang(string code)
        {
            // Null, blank and mixed-case codes are normalised before validation, so "  ES " and
            // "es" are the same code.
            code = (code ?? string.Empty).Trim().ToLowerInvariant();
            var cfg = Config?.Config ?? SafeEmbedded();
            // The code must be well formed and also have a channel in the effective config.
            if (!LangIni.IsValidCode(code) || cfg.ChannelFor(code, null) == null)
            {
                return Json(Refusal(Msg.LangInvalid("idioma no válido: " + code + " (válidos: " + string.Join(", ", Langs) + ")", code), null));
            }

            // Si falta la carpeta Translate del idioma, el juego arrancaría en inglés sin avisar: se comprueba
            // antes de escribir y se avisa al final.
            var missingTr = MissingTranslateWarning(code, cfg.Game.TranslateEnabled);

            // Compared case-insensitively against the stored value; a repeated click gives
            // reload=false.
            bool changed = !string.Equals(Prefs.Lang, code, StringComparison.OrdinalIgnoreCase);
            Prefs.Lang = code;
            SavePrefs();

            // 1) Idioma del cliente (Lang + Enable) con el código ya validado contra el manifiesto.
            string wrote = null;
            try
            {
                // A write failure is logged and reported in 'file' but does not undo the saved
                // preference.
                bool wroteFile = LangIni.WriteClientLanguage(_paths.LangIniFile(cfg.Game.LangIni), code, cfg.Game.TranslateEnabled);
                wrote = cfg.Game.LangIni + " Lang=" + LangIni.Normalize(code)
                    + " Enable=" + (cfg.Game.TranslateEnabled ? "1" : "0") + (wroteFile ? " escrito" : " sin cambios");
                _log.Info(wrote);
            }
            catch (Exception ex)
            {
                wrote = "no se pudo escribir " + cfg.Game.LangIni + ": " + ex.Message;
                _log.Warn(wrote);
            }

            // 2) Canal/manifiesto desde el launcher: si cambia el canal o la última sesión no dejó todo listo,
            //    se vuelve a comprobar contra el canal del idioma nuevo.
            string fastChannel = cfg.ChannelFor(code, Prefs.Channel);
            bool channelChanged = !string.Equals(_configuredRootInUse, fastChannel, StringComparison.OrdinalIgnoreCase);
            bool sessionReady = _last != null && (_last.State == SessionState.Ready || _last.State == SessionState.UpToDate);
            bool started = false;
            if (AllowUpdate && (channelChanged || !sessionReady))
            {
                if (IsRunning)
                {
                    // Cancela la sesión en curso y re-compruba en su lugar, en el ui thread tras pararse.
                    CancelUpdate();
                    // The new check waits for the cancelled task to end, then is posted back to
                    // the UI thread so StartUpdate sees IsRunning false.
                    _run.ContinueWith(delegate { OnUi(delegate { StartUpdate(); }); }, TaskScheduler.Default);
                }
                else
                {
                    StartUpdate();
                }
                // recheck is reported true even when StartUpdate refuses, for example during a
                // running-task race.
                started = true;
            }

            // 3) Aviso: si el juego está abierto, el cambio espera al reinicio del cliente.
            bool clientsOpen = changed
                && GameLauncher.FindRunning(_paths.GameDir, cfg.Game.Exe).Count > 0;
            if (clientsOpen)
            {
                var notice = Msg.LangRestart("el idioma se aplicará al reiniciar el cliente (el juego está abierto)");
                _log.Info("idioma: " + notice.Text);
                Post(new { type = "notice", code = "langRestart", message = notice.Text, key = notice.Key, args = notice.Args });
                if (NoticeRaised != null) NoticeRaised("langRestart", notice);
            }
            if (missingTr != null)
            {
                _log.Warn("idioma: " + missingTr.Text);
                Post(new { type = "notice", code = "langMissing", message = missingTr.Text, key = missingTr.Key, args = missingTr.Args });
                if (NoticeRaised != null) NoticeRaised("langMissing", missingTr);
            }

            Post(BuildInfo("info"));
            if (InfoChanged != null) InfoChanged();
            return Json(new { ok = true, lang = code, reload = changed, recheck = started, clientOpen = clientsOpen, file = wrote, missingTranslate = missingTr?.Text });
        }

        /// <summary>
        /// Aviso de las carpetas Translate del idioma que faltan en disco: el cliente arrancaría en inglés
        /// sin avisar. Si también falta la referencia inglesa, el overlay no tiene con qué traducir.
        /// null si está todo.
        /// </summary>
        private UiText MissingTranslateWarning(string code, bool translateEnabled)
        {
            IReadOnlyList<string> missing = IntegrityCheck.MissingTranslateFolders(_paths, code, translateEnabled);
            if (missing.Count == 0)
                return null;
            bool englishMissing = false;
            // A missing English reference folder adds an extra note about the overlay.
            foreach (var name in missing)
                if (string.Equals(name, LangIni.TranslateDirName("en"), StringComparison.OrdinalIgnoreCase))
                    englishMissing = true;
            return Msg.LangMissing("falta " + string.Join(" y ", missing) + " (T_Item.ini): el cliente arrancará en INGLÉS sin avisar"
                + (englishMissing ? " y el overlay traduciría sin la referencia inglesa" : string.Empty) + ". Usa Verificar/Reparar antes de jugar.", string.Join(" + ", missing));
        }

        /// <summary>
        /// Estado de la interfaz: la que se está usando y la preferencia guardada (null = automática).
        /// El idioma de los archivos del juego es otra cosa (<see cref="SetLang"/>) y aquí no se toca.
        /// </summary>
        public string GetUiLangJson()
        {
            return Json(new { lang = UiLang, preference = Prefs.UiLang, supported = UiStrings.Supported, auto = Prefs.UiLang == null });
        }

        /// <summary>
        /// Cambia el idioma de la interfaz. <c>null</c>/vacío = automático. Al cambiar de valor lo avisa con
        /// el evento (canal 'uiLang') para que la ventana repinte sin reiniciarse. Devuelve {ok, lang, preference}.
        /// </summary>
        public string SetUiLang(string code)
        {
            code = (code ?? string.Empty).Trim().ToLowerInvariant();
            // The empty string is valid here and means automatic.
            if (code.Length > 0 && !UiStrings.IsSupported(code))
            {
                return Json(new { ok = false, error = "idioma de UI no soportado: " + code, lang = UiLang, preference = Prefs.UiLang });
            }
            // The preference is saved even when the resolved language stays the same, for example
            // when auto resolves to the current value.
            Prefs.UiLang = code.Length == 0 ? null : code;
            SavePrefs();
            var previous = UiLang;
            UiLang = UiStrings.Resolve(Prefs.UiLang, CultureInfo.CurrentUICulture);
            // Repaint messages go out only when the effective language changes; news is resent
            // because its texts are chosen by UI language.
            if (UiLang != previous)
            {
                App.UiLang = UiLang;
                Post(new { type = "uiLang", lang = UiLang, preference = Prefs.UiLang });
                if (UiLangChanged != null) UiLangChanged(UiLang);
                Post(BuildInfo("info"));
                if (News != null) PostNews(News);
            }
            return Json(new { ok = true, lang = UiLang, preference = Prefs.UiLang });
        }

        public string SetShowNews(bool show)
        {
            Prefs.ShowNews = show;
            SavePrefs();
            return Json(new { ok = true, show = show });
        }

        // ---------- Config online (noticias + estado) ----------

        /// <summary>
        /// Pide las noticias y el estado del servidor con la configuración efectiva y arranca el sondeo
        /// periódico del estado.
        /// </summary>
        public void StartWebData(bool force = false)
        {
            if (!AllowWebData)
            {
                // With web data disallowed, empty news and an Unknown status are posted once so
                // the panels do not stay in loading.
                if (!_webDataStarted)
                {
                    _webDataStarted = true;
                    var empty = News = new NewsResult { Source = NewsSource.None };
                    PostNews(empty);
                    PostStatus(Status = ServerStatus.Unknown(null));
                }
                return;
            }
            // Without force a second call is a no-op, so OnPageReady and ConfigLoaded do not
            // double the requests.
            if (_webDataStarted && !force)
                return;
            if (force)
            {
                // Config nueva: se cancela la petición en curso y se pide ya.
                try { _webCts?.Cancel(); } catch { }
                _webCts = null;
                // The busy flags are reset because the cancelled callbacks return early and never
                // clear them.
                _newsBusy = _statusBusy = false;
            }
            _webDataStarted = true;
            // Remembers which config source served the requests; null means the embedded config.
            _webDataConfigSource = Config?.Source;

            RefreshNews();
            RefreshStatus();
            // The timer is created once and reused; a forced restart only starts it again.
            if (_statusTimer == null)
            {
                _statusTimer = new System.Windows.Forms.Timer { Interval = StatusPollMs };
                _statusTimer.Tick += (s, e) => RefreshStatus();
            }
            _statusTimer.Start();
        }

        /// <summary>Pide y devuelve las noticias con la configuración efectiva (caché si falla la red).</summary>
        public bool RefreshNews()
        {
            if (!AllowWebData || _newsBusy)
                return false;
            _newsBusy = true;
            var cfg = EffectiveConfig;
            var url = cfg.Urls.News;
            var cache = Path.Combine(_paths.StateDir, NewsClient.CacheFileName);
            var imgDir = NewsImageDir;
            var ct = WebToken();
            Task.Run(async () =>
            {
                var r = await NewsClient.LoadAsync(url, cache, imgDir, _log, ct).ConfigureAwait(false);
                OnUi(() =>
                {
                    // A cancelled request leaves its result unused and does not clear the busy
                    // flag; the forced restart has already reset it.
                    if (ct.IsCancellationRequested) return;
                    _newsBusy = false;
                    News = r;
                    PostNews(r);
                });
            });
            return true;
        }

        /// <summary>Pide y devuelve el estado del servidor con la configuración efectiva (Unknown si no hay fuente).</summary>
        public bool RefreshStatus()
        {
            if (!AllowWebData || _statusBusy)
                return false;
            _statusBusy = true;
            var cfg = EffectiveConfig;
            var url = cfg.Urls.Status;
            // A --server override is used only when valid; otherwise the config server is used,
            // matching Play.
            var server = (!string.IsNullOrEmpty(_options.Server) && ConnectIni.IsValidServer(_options.Server, out _))
                ? _options.Server : cfg.Game.Server;
            var ct = WebToken();
            Task.Run(async () =>
            {
                var r = await StatusClient.GetAsync(url, server, ct).ConfigureAwait(false);
                OnUi(() =>
                {
                    if (ct.IsCancellationRequested) return;
                    _statusBusy = false;
                    var prev = Status;
                    Status = r;
                    // Al log solo si cambia algo: si no, se repetirían líneas idénticas en cada sondeo.
                    if (prev == null || prev.Source != r.Source || prev.Login != r.Login
                        || prev.Online != r.Online || (prev.Error == null) != (r.Error == null))
                        _log.Info("status: " + r.Source + " login=" + (r.Login.HasValue ? r.Login.GetValueOrDefault().ToString() : "?") + " zonas="
                            + r.Zones.Count + " online=" + (r.Online.HasValue ? r.Online.GetValueOrDefault().ToString() : "-")
                            + (r.Error != null ? " (" + r.Error + ")" : "") + " via " + (string.IsNullOrEmpty(url) ? "tcp " + server : url));
                    PostStatus(r);
                });
            });
            return true;
        }

        private System.Threading.CancellationToken WebToken()
        {
            // A cancelled source is replaced, so requests after a forced restart get a live token.
            if (_webCts == null || _webCts.IsCancellationRequested)
                _webCts = new CancellationTokenSource();
            return _webCts.Token;
        }

        private void PostNews(NewsResult r)
        {
            Post(NewsMessage(r));
            if (NewsChanged != null) NewsChanged(r);
        }

        private void PostStatus(ServerStatus s)
        {
            Post(StatusMessage(s));
            if (StatusChanged != null) StatusChanged(s);
        }

        /// <summary>Forma JSON-friendly de las noticias con el texto del idioma de la UI.</summary>
        public object NewsMessage(NewsResult r)
        {
            var items = new List<object>();
            foreach (var it in r.Items)
                items.Add(new
                {
                    tag = it.Tag,
                    title = it.TitleFor(UiLang),
                    summary = it.SummaryFor(UiLang),
                    url = it.Url,
                    image = it.ImageFile == null ? null : ("newsimg/" + it.ImageFile),
                    date = it.Date,
                });
            return new
            {
                type = "news",
                source = r.Source.ToString(),
                error = r.Error,
                at = r.FetchedAt.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                items = items,
            };
        }

        public static object StatusMessage(ServerStatus s)
        {
            return new
            {
                type = "status",
                source = s.Source,
                login = s.Login,
                zones = s.Zones,
                online = s.Online,
                updated = s.UpdatedAt,
                error = s.Error,
                key = s.ErrorText?.Key,
                args = s.ErrorText?.Args,
                at = s.CheckedAt.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            };
        }

        public string GetNewsJson() { return Json(NewsMessage(News ?? new NewsResult { Source = NewsSource.None })); }
        public string GetStatusJson() { return Json(StatusMessage(Status ?? ServerStatus.Unknown(null))); }

        // ---------- Ajustes del cliente (client.ini) ----------

        /// <summary>Ruta del client.ini: en la raíz del cliente, al lado del exe.</summary>
        public string ClientIniPath { get { return Path.Combine(_paths.GameDir, ClientSettings.FileName); } }

        public string GetClientSettingsJson()
        {
            try
            {
                bool installed;
                Dictionary<string, object> values = ClientSettings.Read(ClientIniPath, out installed);
                return Json(new
                {
                    ok = true,
                    readable = installed,
                    path = ClientIniPath,
                    values = values,
                    specs = ClientSettings.SpecsAsJson(),
                    resolutions = ClientSettings.Resolutions,
                    lang = UiLang,
                    uiLang = Prefs.UiLang,
                    keepOpen = Prefs.KeepOpenAfterLaunch,
                    showNews = Prefs.ShowNews,
                });
            }
            catch (Exception ex)
            {
                _log.Warn("client.ini: " + ex.Message);
                return Json(new { ok = false, readable = false, error = ex.Message, path = ClientIniPath });
            }
        }

        /// <summary>
        /// Guarda los ajustes del cliente. Si falta el archivo, el JSON no es válido o un valor no se
        /// admite, devuelve un rechazo controlado.
        /// Devuelve {ok, changed[], unchanged[], saved} o {ok:false, error, key?, args?, code?}.
        /// </summary>
        public string SetClientSettings(string json)
        {
            Dictionary<string, object> attempted = null;
            try
            {
                var ser = new JavaScriptSerializer();
                // Anything other than a JSON object (array, number, blank) deserialises to a
                // non-dictionary and is refused.
                var values = ser.DeserializeObject(json ?? string.Empty) as Dictionary<string, object>;
                if (values == null)
                    return Json(Refusal(Msg.SettingsInvalidJson(), null));
                // An ordinal copy is kept so a rejected key named in an ArgumentException can be
                // looked up for its i18n text.
                attempted = new Dictionary<string, object>(StringComparer.Ordinal);
                foreach (var kv in values) attempted[kv.Key] = kv.Value;
                var written = ClientSettings.Write(ClientIniPath, attempted);
                _log.Info("client.ini: cambiados=" + string.Join(",", written.Changed) + " sin cambios=" + written.Unchanged.Count);
                return Json(new
                {
                    ok = true,
                    changed = written.Changed,
                    unchanged = written.Unchanged,
                    saved = written.Saved,
                });
            }
            catch (FileNotFoundException)
            {
                return Json(Refusal(Msg.SettingsMissingFile(), "missing"));
            }
            catch (ArgumentException ex)
            {
                // Si se conoce la clave rechazada, se usa su texto i18n; si no, el mensaje original.
                UiText text = null;
                object v;
                // ParamName is taken as the rejected setting's key; when it is not among the sent
                // values, the exception text is used instead.
                if (ex.ParamName != null && attempted != null && attempted.TryGetValue(ex.ParamName, out v))
                {
                    ClientSettings.TryNormalizeText(ex.ParamName, v, out _, out text);
                }
                return Json(Refusal(text ?? Msg.Generic(ex.Message), "invalid"));
            }
            catch (Exception ex)
            {
                _log.Error("client.ini", ex);
                return Json(Refusal(Msg.Generic(ex.Message), "io"));
            }
        }

        // ---------- Jugar ----------

        /// <summary>Guarda el login si procede y lanza el cliente. Devuelve {ok, "..."} con el mensaje.</summary>
        public string Play(string user, string pass, bool remember)
        {
            // Refuses while a launch is in flight; the flag is cleared only in the UI callbacks of
            // the launch task.
            if (_launching)
                return Json(Refusal(Msg.PlayBusy(), null));
            if (State != SessionState.Ready)
                return Json(Refusal(Msg.PlayNotReady(State.ToString()), "not_ready"));

            var cfg = Config?.Config ?? SafeEmbedded();
            // The user is trimmed but the password is kept as typed, since spaces in it may be
            // significant.
            user = (user ?? string.Empty).Trim();
            pass = pass ?? string.Empty;
            // Both empty means launching without a login; a single filled field is refused.
            bool hasCreds = user.Length > 0 || pass.Length > 0;
            if (hasCreds)
            {
                if (user.Length == 0 || pass.Length == 0)
                    return Json(Refusal(Msg.PlayNeedBoth(), "login"));
                if (!GameLauncher.IsValidCredentialValue(user, out var userError))
                    return Json(Refusal(Msg.BadUser(userError ?? string.Empty), "login"));
                if (!GameLauncher.IsValidCredentialValue(pass, out var passError))
                    return Json(Refusal(Msg.BadPassword(passError ?? string.Empty), "login"));
            }

            // Zona desde la config efectiva (la cargada o la embebida); nunca un valor fijo.
            var server = cfg.Game.Server;
            // Solo --server=<Nombre> del propio launcher (validado) puede sustituirla.
            if (!string.IsNullOrEmpty(_options.Server))
            {
                // An invalid --server is ignored silently and the config server is used.
                if (ConnectIni.IsValidServer(_options.Server, out _))
                    server = _options.Server;
            }
            if (!ConnectIni.IsValidServer(server, out var serverError))
                return Json(Refusal(Msg.PlayBadServer(serverError ?? string.Empty), "config"));

            // Recordar / olvidar ANTES de escribir ficheros (si el guardado falla, solo se avisa en el log).
            try
            {
                // Without remember, or without a login, any saved login is cleared along with the
                // last user.
                if (remember && hasCreds) { _creds.Save(user, pass); Prefs.RememberLogin = true; Prefs.LastUser = user; }
                else { _creds.Clear(); Prefs.RememberLogin = false; Prefs.LastUser = null; }
                SavePrefs();
            }
            catch (Exception ex) { _log.Warn("no se pudo guardar el login recordado: " + ex.Message); }

            // connect.ini (Server=Nombre) y el idioma del cliente se escriben antes de lanzar; si falla, no se lanza.
            string launchLang = Prefs.Lang;
            try
            {
                bool wroteConnect = ConnectIni.Write(_paths.GameDir, server);
                _log.Info("connect.ini " + (wroteConnect ? "escrito" : "sin cambios") + " Server=" + server);
                if (Prefs.Lang != null)
                {
                    bool wroteLang = LangIni.WriteClientLanguage(_paths.LangIniFile(cfg.Game.LangIni), Prefs.Lang, cfg.Game.TranslateEnabled);
                    _log.Info(cfg.Game.LangIni + " Lang=" + LangIni.Normalize(Prefs.Lang)
                        + " Enable=" + (cfg.Game.TranslateEnabled ? "1" : "0") + (wroteLang ? " escrito" : " sin cambios"));
                }
                else
                {
                    bool wroteEnable = LangIni.WriteTranslateEnabled(_paths.LangIniFile(cfg.Game.LangIni), cfg.Game.TranslateEnabled);
                    _log.Info(cfg.Game.LangIni + " Enable=" + (cfg.Game.TranslateEnabled ? "1" : "0") + (wroteEnable ? " escrito" : " sin cambios"));
                    // With no language preference, the launch uses whatever language the client
                    // ini already holds.
                    launchLang = LangIni.Read(_paths.LangIniFile(cfg.Game.LangIni));
                }
            }
            catch (Exception ex)
            {
                _log.Error("no se pudo preparar el lanzamiento", ex);
                return Json(Refusal(Msg.PlayWriteFailed(ex.Message), "io"));
            }

            var request = new GameLaunchRequest(_paths.GameDir, cfg.Game.Exe)
            {
                Account = hasCreds ? user : null,
                Password = hasCreds ? pass : null,
                Lang = launchLang,
            };
            // Marca antes del lanzamiento: si llegan dos a la vez, el segundo choca con esto en vez de
            // lanzar un segundo cliente.
            _launching = true;
            Task.Run(delegate
            {
                try
                {
                    var launched = GameLauncher.Launch(request, _log);
                    OnUi(delegate
                    {
                        _launching = false;
                        Launched = true;
                        LaunchedPid = launched.Pid;
                        Post(new
                        {
                            type = "launched",
                            pid = launched.Pid,
                            args = launched.ArgumentsMasked,
                            verb = launched.Verb,
                            // Cuántos clientes ya estaban abiertos, para avisarlo con claridad.
                            alreadyRunning = launched.AlreadyRunning.Count,
                            keepOpen = Prefs.KeepOpenAfterLaunch,
                        });
                        if (GameLaunched != null) GameLaunched(launched.Pid, Prefs.KeepOpenAfterLaunch, launched.AlreadyRunning.Count);
                        // With keep-open off, the window closes 1.2 s after a successful launch;
                        // failures keep it open.
                        if (!Prefs.KeepOpenAfterLaunch)
                        {
                            // Feedback de «jugando» unos ms para que el usuario lo vea y entonces cierre.
                            var t = new System.Windows.Forms.Timer { Interval = 1200 };
                            t.Tick += (s, e) => { t.Stop(); _requestClose(); };
                            t.Start();
                        }
                    });
                }
                catch (GameLaunchException ex)
                {
                    OnUi(delegate
                    {
                        _launching = false;
                        _log.Error("play: " + ex.Kind, ex);
                        // El texto i18n va en key/args; el original queda en el log y el code es corto.
                        PostError("launch_" + ex.Kind, ex.Text ?? UiText.Raw(ex.Message), ex.Kind != GameLaunchErrorKind.ExeNotFound);
                    });
                }
                catch (Exception ex)
                {
                    OnUi(delegate
                    {
                        _launching = false;
                        _log.Error("play", ex);
                        PostError("launch", Msg.LaunchFailed(ex.Message, ex.Message), true);
                    });
                }
            });
            // ok here only means the launch was started; the result arrives later as a launched or
            // error message.
            return Json(new
            {
                ok = true,
                busy = true,
                server = server,
                args = GameLauncher.MaskArguments(GameLauncher.BuildArguments(request.Account, request.Password, request.Lang)),
            });
        }

        /// <summary>Pre-relleno del login de forma síncrona (lo usan la barra nativa, asistente y overlay).</summary>
        public string GetLoginPrefill()
        {
            // Command-line account wins over the saved login; its remember flag comes from prefs,
            // not forced on.
            if (!string.IsNullOrEmpty(_options.Account))
                return Json(new { user = _options.Account, pass = _options.Password ?? string.Empty, remember = Prefs.RememberLogin, source = "argv" });
            var saved = _creds.Load();
            if (saved != null)
                return Json(new { user = saved.User, pass = saved.Password, remember = true, source = "saved" });
            // Without a saved login only the last user name is filled in, never a password.
            return Json(new { user = Prefs.LastUser ?? string.Empty, pass = string.Empty, remember = Prefs.RememberLogin, source = "none" });
        }

        /// <summary>Precarga síncrona del login para la ventana nativa.</summary>
        public void GetLoginPrefill(out string user, out string pass, out bool remember)
        {
            // Same order as the JSON overload: argv, then the saved login, then the last user.
            user = string.Empty; pass = string.Empty; remember = Prefs.RememberLogin;
            if (!string.IsNullOrEmpty(_options.Account))
            {
                user = _options.Account;
                pass = _options.Password ?? string.Empty;
                return;
            }
            var saved = _creds.Load();
            if (saved != null)
            {
                user = saved.User;
                pass = saved.Password;
                remember = true;
                return;
            }
            user = Prefs.LastUser ?? string.Empty;
        }

        public string SetKeepOpen(bool keepOpen)
        {
            Prefs.KeepOpenAfterLaunch = keepOpen;
            SavePrefs();
            return Json(new { ok = true, keepOpen = keepOpen });
        }

        private void SavePrefs()
        {
            try { Prefs.Save(_paths.PrefsFile); }
            catch (Exception ex) { _log.Warn("prefs: " + ex.Message); }
        }

        // ---------- Mensajes de estado / info ----------

        /// <summary>Snapshot completo (progreso incluido) para la ventana nativa y las pruebas de UI.</summary>
        public string GetStateJson()
        {
            var p = _lastProgress;
            return Json(new
            {
                state = State.ToString(),
                detail = StateDetail,
                key = StateDetailText?.Key,
                args = StateDetailText?.Args,
                running = IsRunning,
                canRetry = _last != null && _last.CanRetry,
                code = _last?.ErrorCode.ToString(),
                error = _last?.Error,
                launched = Launched,
                launchedPid = LaunchedPid,
                progress = p == null ? null : ProgressMessage(p, State == SessionState.Verifying ? "Verifying" : null),
                planned = _last?.Plan == null ? null : new
                {
                    total = _last.Plan.TotalDownloads,
                    packed = _last.Plan.PackedDownloads.Count,
                    packedRows = _last.Plan.PackedRows,
                    bytes = _last.Plan.DownloadBytes,
                    deletes = _last.Plan.Deletes.Count,
                    upToDate = _last.Plan.IsUpToDate,
                    selfUpdates = _last.Plan.SelfUpdates.Count,
                },
                applied = _last?.Apply == null ? null : new
                {
                    applied = _last.Apply.Applied,
                    errors = _last.Apply.Errors.Count,
                    seconds = _last.Apply.Elapsed.TotalSeconds,
                },
                integrity = _last?.Integrity == null ? null : new
                {
                    status = _last.Integrity.Status.ToString(),
                    detail = _last.Integrity.Detail,
                },
            });
        }

        /// <summary>
        /// Aviso de que la carpeta Translate del idioma elegido falta o está vacía, para la info de la UI.
        /// null si está todo o si no se pudo comprobar.
        /// </summary>
        private object LangMissingInfo(LauncherConfig cfg, string lang)
        {
            if (lang == null)
                return null;
            UiText warning;
            // A failed folder check only drops the warning from the info; it never breaks
            // BuildInfo.
            try { warning = MissingTranslateWarning(lang, cfg.Game.TranslateEnabled); }
            catch (Exception ex) { _log.Warn("idioma: no se pudo comprobar las carpetas Translate: " + ex.Message); return null; }
            return warning == null ? null : (object)new { text = warning.Text, key = warning.Key, args = warning.Args };
        }

        public object BuildInfo(string type)
        {
            var cfg = Config?.Config ?? SafeEmbedded();
            string wv2;
            // GetAvailableBrowserVersionString throws when no WebView2 runtime is installed; "n/a"
            // is reported instead.
            try { wv2 = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch { wv2 = "n/a"; }
            string lang = Prefs.Lang;
            var maint = cfg.Maintenance.Active
                ? UpdateSession.MaintenanceText(cfg, new[] { UiLang, lang })
                : null;

            return new
            {
                type = type,
                name = "Northgate Launcher",
                version = ConfigLoadResult.LauncherVersion,
                infoVersion = ConfigLoadResult.LauncherVersion,
                os = Diagnostics.OsDescription(),
                osMajor = Environment.OSVersion.Version.Major,
                is64 = Environment.Is64BitProcess,
                webview2 = wv2,
                clr = Environment.Version.ToString(),
                root = _paths.GameDir,
                notes = App.StartupNotes,
                lang = lang,
                availableLangs = Langs,
                uiLang = UiLang,
                uiLangPreference = Prefs.UiLang,
                uiLangSupported = UiStrings.Supported,
                showNews = Prefs.ShowNews,
                channelRoot = _last?.Channel?.RootPath ?? ((lang != null) ? cfg.ChannelFor(lang, Prefs.Channel) : null),
                channelPinned = Prefs.Channel,
                subPath = _last?.SubPath ?? string.Empty,
                resolvedVersion = _last?.Resolution?.Version,
                mirror = _last?.MirrorUsed,
                applied = _last?.AppliedCount ?? 0,
                integrity = _last?.Integrity?.Status.ToString() ?? "n/a",
                integrityDetail = _last?.Integrity?.Detail,
                configSource = Config == null ? "pendiente" : (Config.Source.ToString() + "/" + Config.Signature),
                launcherVersion = cfg.Launcher.MinVersion,
                launcherLatest = cfg.Launcher.LatestVersion,
                launcherMandatory = cfg.Launcher.Mandatory,
                updateRequired = (Config?.UpdateRequired ?? false) && !(_last?.LauncherInSync ?? false),
                updateAvailable = (Config?.UpdateAvailable ?? false) && !(_last?.LauncherInSync ?? false),
                launcherInSync = _last?.LauncherInSync ?? false,
                selfUpdateNotice = SelfUpdateNotice,
                selfUpdateNoticeKey = SelfUpdateNoticeText?.Key,
                selfUpdateNoticeArgs = SelfUpdateNoticeText?.Args,
                langMissing = LangMissingInfo(cfg, lang),
                // Autoactualización y reinicio pendiente.
                selfUpdate = _last?.SelfUpdate == null ? null : new
                {
                    kind = _last.SelfUpdate.Kind.ToString(),
                    message = _last.SelfUpdate.Message,
                    error = _last.SelfUpdate.Error,
                    exeUpdated = _last.SelfUpdate.ExeUpdated,
                    loaderUpdated = _last.SelfUpdate.LoaderUpdated,
                    attempt = _last.SelfUpdate.Attempt,
                },
                restartPending = App.PendingRelaunch != null,
                maintenance = new
                {
                    active = cfg.Maintenance.Active,
                    message = maint == null ? string.Empty : maint.Text,
                    key = maint == null ? null : maint.Key,
                },
                server = (!string.IsNullOrEmpty(_options.Server) && ConnectIni.IsValidServer(_options.Server, out _))
                    ? _options.Server : cfg.Game.Server,
                gameExe = cfg.Game.Exe,
                langIni = cfg.Game.LangIni,
                rememberLogin = Prefs.RememberLogin,
                lastUser = Prefs.LastUser,
                hasSavedLogin = _creds.Exists,
                keepOpen = Prefs.KeepOpenAfterLaunch,
                autoPlay = _options.AutoPlay,
                noUpdate = _options.NoUpdate,
                selfTest = _options.SelfTest,
                selfTestPlay = _options.SelfTestPlay,
                selfTestSimple = _options.Demo,
                urls = new
                {
                    web = cfg.Urls.Web,
                    discord = cfg.Urls.Discord,
                    guide = cfg.Urls.Guide,
                    donate = cfg.Urls.Donate,
                    news = cfg.Urls.News,
                    status = cfg.Urls.Status,
                },
                state = State.ToString(),
            };
        }

        public string GetInfoJson() { return Json(BuildInfo("info")); }

        public string GetLangsJson() { return Json(Langs); }

        /// <summary>Volcado de diagnóstico legible para soporte (portapapeles y botón de Info).</summary>
        public string DiagnosticsText()
        {
            // Unlike BuildInfo, the channel is reported only from a loaded config, never from the
            // embedded one.
            var cfg = Config?.Config;
            string wv2;
            try { wv2 = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch { wv2 = "n/a"; }
            var info = new DiagnosticsInfo
            {
                WebView2Version = wv2,
                Lang = Prefs.Lang,
                Channel = (cfg != null && Prefs.Lang != null) ? cfg.ChannelFor(Prefs.Lang, Prefs.Channel) : null,
                MirrorUsed = _last?.MirrorUsed,
                SubPath = _last?.SubPath,
                ConfigSource = Config == null ? "pendiente" : (Config.Source + "/" + Config.Signature),
                GameDir = _paths.GameDir,
                LangIniName = EffectiveConfig.Game.LangIni,
                LastError = _last?.Error,
            };
            info.Extra = "Estado: " + State + (StateDetail != null ? " (" + StateDetail + ")" : string.Empty)
                + " | pin=" + (Prefs.Channel ?? "(ninguno)")
                + ((Prefs.Channel != null && !LauncherConfig.IsValidChannelRoot(Prefs.Channel)) ? " [INVALIDO, ignorado]" : string.Empty)
                + ((cfg != null && cfg.Patch.IgnorePin) ? " [anulado por patch.ignorePin]" : string.Empty)
                + " | integridad=" + (_last?.Integrity?.Status.ToString() ?? "n/a")
                + (_last?.Integrity?.TranslateDetail != null ? " [overlay: " + _last.Integrity.TranslateDetail + "]" : string.Empty)
                + " | applied=" + (_last?.AppliedCount ?? 0)
                + " | selfUpdate=" + (_last?.SelfUpdate?.ToString() ?? "-")
                + ((_last != null && _last.LauncherInSync) ? " (exe==canal)" : string.Empty)
                + (SelfUpdateNotice != null ? " aviso=" + SelfUpdateNotice : string.Empty)
                + " | prefs: lang=" + (Prefs.Lang ?? "-") + " uiLang=" + UiLang + (Prefs.UiLang == null ? "(auto)" : "") + " remember=" + Prefs.RememberLogin + " keepOpen=" + Prefs.KeepOpenAfterLaunch
                + " | status=" + (Status?.Source ?? "-") + "/" + (Status == null || Status.IsOnline == null ? "?" : Status.IsOnline.ToString()) + " online=" + (Status?.Online == null ? "-" : Status.Online.ToString())
                + " | news=" + (News?.Source.ToString() ?? "-") + "/" + (News?.Items.Count ?? 0)
                + " | args=[" + _options.Describe() + "]";
            return Diagnostics.Collect(_log, info);
        }

        public string CopyDiagnostics()
        {
            var text = DiagnosticsText();
            // Clipboard access can fail (for example while another process holds it); the text is
            // still returned.
            try { Clipboard.SetText(text); }
            catch (Exception ex) { _log.Warn("portapapeles: " + ex.Message); }
            return text;
        }

        public bool OpenLogs()
        {
            try
            {
                // Created first so explorer never opens a path that does not exist.
                Directory.CreateDirectory(_paths.LogsDir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + _paths.LogsDir + "\"") { UseShellExecute = true });
                return true;
            }
            catch (Exception ex)
            {
                _log.Warn("abrir logs: " + ex.Message);
                return false;
            }
        }

        public static bool OpenExternal(string url)
        {
            Uri uri;
            // Relative or malformed URLs are refused before any scheme check.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
                return false;
            // Solo enlaces http/https al navegador.
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp)
                return false;
            try
            {
                // AbsoluteUri is the normalised form parsed above, not the raw input string.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                return true;
            }
            catch { return false; }
        }

        // ---------- util ----------

        public static string Json(object o) { return new JavaScriptSerializer().Serialize(o); }
        public static string FormatBytes(long b) { return UpdatePlan.FormatBytes(b); }
        public static string InvariantDouble(double d) { return d.ToString("0.00", CultureInfo.InvariantCulture); }
    }
}
