/*
 * A WinForms launcher window that mirrors a LauncherController. It subscribes to the controller's
 * events and redraws its labels, progress bar, buttons, news list and server status each time one
 * fires. The constructor measures DPI before BuildLayout, so every scaled coordinate uses the
 * final factor. It then wires the controller events and fills in the localised text through
 * ApplyStrings. User actions such as play, language choice, update, repair, verify and diagnostics
 * call back into the controller, and Play reads the JSON reply the controller returns. Closing is
 * deferred: OnFormClosing asks the controller to stop and lets the close go through once the
 * controller calls back or a six-second timer fires.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Launcher.Core;
using Launcher.Core.Config;
using Launcher.Core.Lang;
using Launcher.Core.Update;
using Launcher.Core.Web;
using Launcher.UI.Bridge;
using Launcher.UI.Hosting;

namespace Launcher.UI
{
    /// <summary>
    /// The reason argument decides the notice: null shows the forced-fallback text and hides the
    /// install link, while any non-null value, even an empty one, shows the missing-component text
    /// and the link.
    /// </summary>
    public sealed class FallbackForm : Form
    {
        // ---- DPI scaling ---------------------------------------------------
        //   The window is laid out with absolute pixel coordinates for 96 DPI.
        //   Measure the real DPI before the window is shown and scale every
        //   literal by that factor through S(...) / P(...) / Sz(...).
        /// <summary>Scales a logical pixel value by the measured DPI factor.</summary>
        private int S(int v) { return (int)Math.Round(v * _k); }

        /// <summary>Control position scaled by the DPI factor.</summary>
        private Point P(int x, int y) { return new Point(S(x), S(y)); }

        /// <summary>Control size scaled by the DPI factor.</summary>
        private Size Sz(int w, int h) { return new Size(S(w), S(h)); }

        /// <summary>Measures the current DPI without showing the window.</summary>
        private static int GetDpi()
        {
            // Graphics.FromHwnd(IntPtr.Zero) measures against the desktop, so this works before
            // the form has a handle. If anything throws, the method returns 96, which leaves the
            // scale factor at 1.0.
            try
            {
                // No window yet: measure against the desktop DC.
                using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Only the horizontal DPI is used, rounded to a whole number, and the same
                    // factor scales both axes.
                    return (int)Math.Round(g.DpiX);
                }
            }
            catch { return 96; } // 100% is the safe fallback
        }

        /// <summary>Scale factor relative to 96 DPI (1.0 = 100%).</summary>
        private readonly double _k = 1.0;

        /// <summary>
        /// Read only in OnLoaded, where its SelfTest and ForceFallback flags decide whether the
        /// form writes a self-test record and closes itself.
        /// </summary>
        private readonly LaunchOptions _options;
        /// <summary>
        /// Three cases matter in ApplyStrings: null, empty (the notice is shown without a reason
        /// suffix), and non-empty (the reason is formatted into the notice).
        /// </summary>
        private readonly string _reason;
        private readonly LauncherController _controller;
        /// <summary>
        /// Replaced whenever the controller raises UiLangChanged. Text rendered before the swap
        /// keeps the old language until ApplyStrings renders it again.
        /// </summary>
        private UiStrings _s;
        /// <summary>
        /// Once true, OnFormClosing lets the close go through. It is set by the controller's stop
        /// callback, by the six-second timer, or right away when StopAndThen reports nothing to
        /// wait for.
        /// </summary>
        private bool _closingArmed;
        /// <summary>
        /// Makes sure the controller's OnPageReady is sent at most once, even if OnLoaded runs
        /// again.
        /// </summary>
        private bool _pageReadySent;

        private readonly Label _brand = new Label();
        private readonly Label _status = new Label();
        /// <summary>
        /// Holds LangItem entries; index 0 is a placeholder with an empty code, which the change
        /// handler ignores.
        /// </summary>
        private readonly ComboBox _lang = new ComboBox();
        private readonly Label _notice = new Label();
        private readonly LinkLabel _installLink = new LinkLabel();
        private readonly Label _newsHead = new Label();
        /// <summary>
        /// Its rows line up by index with _newsItems only when real news is shown. The two
        /// placeholder rows for empty news have no matching item, so the double-click handler
        /// checks the bounds first.
        /// </summary>
        private readonly ListBox _news = new ListBox();
        private readonly Label _loginHead = new Label();
        private readonly Label _userLabel = new Label();
        private readonly TextBox _user = new TextBox();
        private readonly Label _passLabel = new Label();
        private readonly TextBox _pass = new TextBox();
        private readonly CheckBox _remember = new CheckBox();
        private readonly CheckBox _keepOpen = new CheckBox();
        private readonly Button _play = new Button();
        private readonly Label _playNote = new Label();
        private readonly Label _stateTitle = new Label();
        private readonly Label _stateDetail = new Label();
        /// <summary>
        /// Its value is kept within 0 to 100. RenderProgress clamps it, and RenderState sets it to
        /// 100 for finished states.
        /// </summary>
        private readonly ProgressBar _bar = new ProgressBar();
        private readonly Label _progressText = new Label();
        private readonly Label _error = new Label();
        private readonly Button _cancel = new Button();
        private readonly Button _retry = new Button();
        private readonly Button _repair = new Button();
        private readonly Button _update = new Button();
        private readonly Button _verify = new Button();
        private readonly Button _diag = new Button();
        private readonly Button _logs = new Button();
        private readonly Label _foot = new Label();
        private readonly List<NewsItem> _newsItems = new List<NewsItem>();
        /// <summary>
        /// Holds the last state reported by StateChanged. Until the first event it keeps the enum's
        /// default value.
        /// </summary>
        private SessionState _state;
        /// <summary>
        /// Set by ErrorRaised and cleared only by the Retry and Repair buttons, so an error stays
        /// on screen through later state changes.
        /// </summary>
        private UiText _lastError;
        /// <summary>
        /// Detail text that came with the last state change, shown under the state title unless it
        /// repeats the current error.
        /// </summary>
        private UiText _stateDetailText;

        // Dark walnut + gilded gold palette.
        private static readonly Color Bg = Color.FromArgb(19, 10, 11);
        private static readonly Color BgDeep = Color.FromArgb(12, 5, 6);
        private static readonly Color Panel = Color.FromArgb(28, 17, 19);
        private static readonly Color Line = Color.FromArgb(78, 42, 45);
        private static readonly Color Fg = Color.FromArgb(236, 227, 225);
        private static readonly Color Muted = Color.FromArgb(160, 139, 137);
        /// <summary>
        /// Gold marks headings, the enabled Play button and attention states; Ok and Err colour the
        /// server status and the state title.
        /// </summary>
        private static readonly Color Gold = Color.FromArgb(232, 160, 32);
        private static readonly Color Ok = Color.FromArgb(143, 220, 159);
        private static readonly Color Err = Color.FromArgb(255, 157, 157);

        /// <summary>
        /// The order of steps matters: the controller and strings must exist before the layout is
        /// rendered, and the DPI factor must be set before any S/P/Sz call.
        /// </summary>
        public FallbackForm(LaunchOptions options, string reason)
        {
            _options = options;
            _reason = reason;
            // The callback passed here closes the form, so the controller can end the window, for
            // example after a launch.
            _controller = new LauncherController(options, App.Log, delegate { Close(); });
            // The override directory is passed only when it exists; otherwise null is passed and
            // only the built-in strings are loaded.
            _s = UiLanguage.Load(_controller.UiLang,
                Directory.Exists(LauncherPaths.UiOverrideDir) ? LauncherPaths.UiOverrideDir : null);

            Text = "Sample Game Client";
            StartPosition = FormStartPosition.CenterScreen;

            // ---- DPI honoured by hand (AutoScale disabled) ----------------
            //   All coordinates/sizes in BuildLayout are scaled with S/P/Sz
            //   through the factor measured here.
            AutoScaleMode = AutoScaleMode.None;
            // Assigning the readonly field here replaces its 1.0 initializer. For example, at 120
            // DPI _k is 1.25, so S(820) is 1025 and S(560) is 700.
            _k = GetDpi() / 96.0;
            // Must follow the _k assignment, or the client size would use the 1.0 default.
            ClientSize = new Size(S(820), S(560));
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Bg;
            ForeColor = Fg;
            Font = new Font("Segoe UI", 9f);
            Icon = AppIcon.Load();

            // Runs before WireController and ApplyStrings because the render methods they trigger
            // write into these controls.
            BuildLayout();

            WireController();
            // Renders once from the controller's current state, news and status, so the form is
            // filled in before any event arrives.
            ApplyStrings();

            // OnLoaded runs when the form first loads, after construction, so the prefill and
            // page-ready signal happen only once the window is about to appear.
            Load += delegate { OnLoaded(); };
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Child coordinates are relative to their parent panel, so controls inside the login and
        /// download panels use small offsets from that panel's corner.
        /// </summary>
        private void BuildLayout()
        {
            // Suspend layout while every control is positioned.
            SuspendLayout();

            // ---- header band ------------------------------------------
            Panel header = new Panel { Left = S(0), Top = S(0), Width = S(820), Height = S(56), BackColor = BgDeep };
            _brand.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            _brand.ForeColor = Gold;
            _brand.AutoSize = true;
            _brand.Location = P(18, 12);

            _status.AutoSize = true;
            _status.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            _status.ForeColor = Muted;
            _status.Location = P(300, 20);

            _lang.DropDownStyle = ComboBoxStyle.DropDownList;
            _lang.Width = S(130);
            _lang.Location = P(672, 16);
            _lang.BackColor = Panel;
            _lang.ForeColor = Fg;
            _lang.FlatStyle = FlatStyle.Flat;

            // The brand, status and language controls live in the header panel, so their positions
            // are relative to that band.
            header.Controls.AddRange(new Control[] { _brand, _status, _lang });
            Controls.Add(header);

            _notice.Location = P(18, 62);
            _notice.Size = Sz(640, 34);
            _notice.ForeColor = Muted;

            _installLink.Location = P(660, 68);
            _installLink.AutoSize = true;
            _installLink.LinkColor = Color.FromArgb(111, 177, 255);
            // Opens the external install page through the controller's helper instead of
            // navigating inside the form.
            _installLink.LinkClicked += delegate { LauncherController.OpenExternal("https://developer.microsoft.com/microsoft-edge/webview2/"); };

            Controls.Add(_notice);
            Controls.Add(_installLink);

            // ---- news panel -------------------------------------------
            _newsHead.Location = P(18, 100);
            _newsHead.AutoSize = true;
            _newsHead.ForeColor = Gold;
            _newsHead.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            _news.Location = P(18, 122);
            _news.Size = Sz(500, 236);
            _news.BackColor = Panel;
            _news.ForeColor = Fg;
            _news.BorderStyle = BorderStyle.FixedSingle;
            _news.Font = new Font("Segoe UI", 9.5f);
            _news.ItemHeight = S(22);
            // The bounds check ignores double-clicks on the empty-news placeholder rows, which
            // have no matching entry in _newsItems.
            _news.DoubleClick += delegate
            {
                if (_news.SelectedIndex >= 0 && _news.SelectedIndex < _newsItems.Count)
                    LauncherController.OpenExternal(_newsItems[_news.SelectedIndex].Url);
            };

            Controls.Add(_newsHead);
            Controls.Add(_news);

            // ---- login panel ------------------------------------------
            Panel login = new Panel { Location = P(536, 100), Size = Sz(266, 258), BackColor = Panel };

            _loginHead.Location = P(14, 10);
            _loginHead.AutoSize = true;
            _loginHead.ForeColor = Gold;
            _loginHead.Font = new Font("Segoe UI", 9f, FontStyle.Bold);

            _userLabel.Location = P(14, 36);
            _userLabel.AutoSize = true;
            _userLabel.ForeColor = Muted;

            _user.Location = P(14, 54);
            _user.Width = S(238);
            _user.BackColor = BgDeep;
            _user.ForeColor = Color.White;
            _user.BorderStyle = BorderStyle.FixedSingle;
            _user.MaxLength = 64;

            _passLabel.Location = P(14, 82);
            _passLabel.AutoSize = true;
            _passLabel.ForeColor = Muted;

            _pass.Location = P(14, 100);
            _pass.Width = S(238);
            _pass.UseSystemPasswordChar = true;
            _pass.BackColor = BgDeep;
            _pass.ForeColor = Color.White;
            _pass.BorderStyle = BorderStyle.FixedSingle;
            _pass.MaxLength = 64;
            // Enter in the password box plays only while Play is enabled. SuppressKeyPress keeps
            // the key from reaching the text box.
            _pass.KeyDown += delegate(object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return && _play.Enabled) { e.SuppressKeyPress = true; Play(); }
            };

            _remember.Location = P(14, 128);
            _remember.AutoSize = true;
            _remember.ForeColor = Fg;

            _keepOpen.Location = P(14, 150);
            _keepOpen.AutoSize = true;
            _keepOpen.ForeColor = Muted;
            // Forwards every change to the controller. OnLoaded and RenderInfo set Checked from
            // Prefs, which also fires this handler and sends the same value back.
            _keepOpen.CheckedChanged += delegate { _controller.SetKeepOpen(_keepOpen.Checked); };

            _play.Location = P(14, 180);
            _play.Size = Sz(238, 44);
            _play.FlatStyle = FlatStyle.Flat;
            _play.FlatAppearance.BorderSize = 0;
            _play.BackColor = Gold;
            _play.ForeColor = Color.FromArgb(26, 13, 0);
            _play.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            // Stays disabled until RenderState sees the Ready state.
            _play.Enabled = false;
            _play.Click += delegate { Play(); };

            _playNote.Location = P(14, 230);
            _playNote.Size = Sz(238, 20);
            _playNote.ForeColor = Muted;
            _playNote.Font = new Font("Segoe UI", 8f);

            login.Controls.AddRange(new Control[] { _loginHead, _userLabel, _user, _passLabel, _pass, _remember, _keepOpen, _play, _playNote });
            Controls.Add(login);

            // ---- download panel ---------------------------------------
            Panel download = new Panel { Location = P(0, 372), Size = Sz(820, 188), BackColor = BgDeep };

            _stateTitle.Location = P(18, 10);
            _stateTitle.AutoSize = true;
            _stateTitle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            _stateTitle.ForeColor = Color.White;

            _stateDetail.Location = P(18, 34);
            _stateDetail.Size = Sz(784, 18);
            _stateDetail.ForeColor = Muted;
            _stateDetail.AutoEllipsis = true;

            _bar.Location = P(18, 56);
            _bar.Size = Sz(784, 14);
            _bar.Style = ProgressBarStyle.Continuous;

            _progressText.Location = P(18, 74);
            _progressText.Size = Sz(784, 18);
            _progressText.ForeColor = Muted;
            _progressText.AutoEllipsis = true;
            _progressText.Font = new Font("Consolas", 8.5f);

            _error.Location = P(18, 92);
            _error.Size = Sz(784, 18);
            _error.ForeColor = Err;
            _error.AutoEllipsis = true;

            // Lays the seven tool buttons in a row, 124 logical pixels apart. Only Verify,
            // Diagnostics and Logs start visible, and RenderState later closes the gaps left by
            // hidden buttons.
            int bx = S(18);
            foreach (Button b in new Button[] { _cancel, _retry, _repair, _update, _verify, _diag, _logs })
            {
                b.Location = new Point(bx, S(118));
                b.Size = Sz(118, 30);
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderColor = Line;
                b.BackColor = Panel;
                b.ForeColor = Fg;
                b.Visible = b == _diag || b == _logs || b == _verify;
                bx += S(124);
            }
            _cancel.Click += delegate { _controller.CancelUpdate(); };
            // Clears the stored error before restarting and renders at once, so the error line
            // empties without waiting for the next state event.
            _retry.Click += delegate { _lastError = null; _controller.StartUpdate(); RenderState(); };
            // Repair is called with null, then the form renders at once, as Retry does.
            _repair.Click += delegate { _lastError = null; _controller.Repair(null); RenderState(); };
            _update.Click += delegate { _controller.StartUpdate(); };
            // Verify returns false when a check cannot start now, and the note under Play then
            // tells the user it is busy.
            _verify.Click += delegate { if (!_controller.Verify()) _playNote.Text = _s.T("verify.busy"); };
            // Copies diagnostics and shows a confirmation label for two seconds. The timer stops
            // itself on its first tick and puts the normal caption back.
            _diag.Click += delegate
            {
                _controller.CopyDiagnostics();
                _diag.Text = _s.T("tools.diagCopied");
                Timer t = new Timer { Interval = 2000 };
                t.Tick += delegate { t.Stop(); _diag.Text = _s.T("tools.diag"); };
                t.Start();
            };
            _logs.Click += delegate { _controller.OpenLogs(); };

            _foot.Location = P(18, 158);
            _foot.Size = Sz(784, 18);
            _foot.ForeColor = Color.FromArgb(107, 82, 80);
            _foot.Font = new Font("Consolas", 8f);
            _foot.AutoEllipsis = true;

            download.Controls.AddRange(new Control[] { _stateTitle, _stateDetail, _bar, _progressText, _error, _cancel, _retry, _repair, _update, _verify, _diag, _logs, _foot });
            Controls.Add(download);

            ResumeLayout();
        }

        /// <summary>
        /// Runs at startup and after every UI language change. It rewrites every static caption and
        /// then re-renders each dynamic area in the new language.
        /// </summary>
        private void ApplyStrings()
        {
            Text = _s.T("app.title");
            _brand.Text = _s.T("brand.name") + "  " + _s.T("brand.sub");
            // For example, a reason of "x" gives the missing-component text, a space, and the
            // formatted reason; an empty reason gives the missing-component text alone.
            _notice.Text = _reason == null
                ? _s.T("fallback.forced")
                : _s.T("fallback.noWebView2") + (_reason.Length > 0 ? " " + _s.F("fallback.reason", _reason) : string.Empty);
            _installLink.Text = _s.T("fallback.install");
            _installLink.Visible = _reason != null;
            _newsHead.Text = _s.T("news.title").ToUpperInvariant();
            _loginHead.Text = _s.T("login.title").ToUpperInvariant();
            _userLabel.Text = _s.T("login.user");
            _passLabel.Text = _s.T("login.password");
            _remember.Text = _s.T("login.remember");
            _keepOpen.Text = _s.T("login.keepOpen");
            _cancel.Text = _s.T("tools.cancel");
            _retry.Text = _s.T("tools.retry");
            _repair.Text = _s.T("tools.repair");
            _update.Text = _s.T("tools.update");
            _verify.Text = _s.T("tools.verify");
            _diag.Text = _s.T("tools.diag");
            _logs.Text = _s.T("tools.logs");
            RenderLangs();
            RenderStatus(_controller.Status);
            RenderNews(_controller.News);
            RenderState();
            RenderInfo();
        }

        // ------------------------------------------------------------ rendering
        private void RenderLangs()
        {
            // The handler is detached while the list is rebuilt, so Clear and the SelectedIndex
            // assignment cannot trigger a language change. It is reattached at the end.
            _lang.SelectedIndexChanged -= LangChangedHandler;
            _lang.Items.Clear();
            // Known codes show their own names. Any other code is shown upper-cased, so "de"
            // appears as "DE".
            Dictionary<string, string> selfName = new Dictionary<string, string>
            {
                { "en", "English" },
                { "es", "Español" },
                { "fr", "Français" },
                { "pt", "Português" },
                { "tw", "繁體中文" },
            };
            // The placeholder at index 0 stays selected when no code matches the saved preference,
            // including when it is null.
            _lang.Items.Add(new LangItem(string.Empty, _s.T("lang.choose")));
            int selected = 0;
            int idx = 1;
            foreach (string code in _controller.Langs)
            {
                string label;
                _lang.Items.Add(new LangItem(code, selfName.TryGetValue(code, out label) ? label : code.ToUpperInvariant()));
                // The match ignores case. If the controller lists a code twice, the later index
                // wins.
                if (string.Equals(code, _controller.Prefs.Lang, StringComparison.OrdinalIgnoreCase)) selected = idx;
                idx++;
            }
            _lang.SelectedIndex = selected;
            _lang.SelectedIndexChanged += LangChangedHandler;
        }

        /// <summary>
        /// Ignores the placeholder and a re-selection of the language already saved, so only a real
        /// change reaches OnLangChosen.
        /// </summary>
        private void LangChangedHandler(object sender, EventArgs e)
        {
            LangItem it = _lang.SelectedItem as LangItem;
            if (it == null || it.Code.Length == 0) return;
            if (!string.Equals(it.Code, _controller.Prefs.Lang, StringComparison.OrdinalIgnoreCase)) OnLangChosen(it.Code);
        }

        // ------------------------------------------------------------ controller
        private void WireController()
        {
            // Stores the state and detail for RenderState. For Ready and UpToDate it also replaces
            // the progress line with the up-to-date text.
            _controller.StateChanged += delegate(SessionState s, UiText detail, bool canRetry, bool running)
            {
                _state = s;
                _stateDetailText = detail;
                if (s == SessionState.Ready || s == SessionState.UpToDate) _progressText.Text = _s.T("progress.upToDate");
                RenderState();
            };
            _controller.ProgressChanged += RenderProgress;
            _controller.ErrorRaised += delegate(string code, UiText msg, bool canRetry)
            {
                _lastError = msg;
                // Errors whose code starts with "launch" are also shown under the Play button,
                // next to where the user clicked.
                if (code.StartsWith("launch", StringComparison.Ordinal)) _playNote.Text = _s.Tx(msg);
                RenderState();
            };
            _controller.InfoChanged += RenderInfo;
            // Shows the process id when the launcher stays open, or the closing message when it
            // does not, and adds a note when other instances are already running.
            _controller.GameLaunched += delegate(int pid, bool keepOpen, int already)
            {
                _playNote.Text = (keepOpen ? _s.F("login.launched", pid) : _s.T("login.launchedClosing"))
                    + (already > 0 ? " — " + _s.F("login.alreadyRunning", already) : string.Empty);
            };
            _controller.NewsChanged += delegate(NewsResult r) { RenderNews(r); };
            _controller.StatusChanged += delegate(ServerStatus s) { RenderStatus(s); };
            // The language-restart and missing-language notices have their own texts; any other
            // kind is shown as a self-update banner message.
            _controller.NoticeRaised += delegate(string kind, UiText msg)
            {
                if (kind == "langRestart") _playNote.Text = _s.T("notice.langRestart");
                else if (kind == "langMissing") _playNote.Text = _s.Tx(msg);
                else _playNote.Text = _s.F("banner.selfUpdateNotice", _s.Tx(msg));
                RenderState();
            };
            _controller.RestartPending += delegate(UiText msg)
            {
                _playNote.Text = _s.T("selfupdate.restarting");
                _progressText.Text = _s.Tx(msg);
                RenderState();
            };
            // Reloads the strings for the new language, checking the override directory again,
            // then re-applies every caption.
            _controller.UiLangChanged += delegate(string lang)
            {
                _s = UiLanguage.Load(lang, Directory.Exists(LauncherPaths.UiOverrideDir) ? LauncherPaths.UiOverrideDir : null);
                ApplyStrings();
            };
            // A result with every file OK reports the checked count, a result with failures
            // reports how many files are being repaired, and a null result shows the error if one
            // was given.
            _controller.VerifyFinished += delegate(VerifyResult r, UiText err)
            {
                if (r != null && r.AllOk) _playNote.Text = _s.F("verify.ok", r.Checked);
                else if (r != null) _playNote.Text = _s.F("verify.repairing", r.RepairKeys.Count);
                else if (err != null) _playNote.Text = _s.Tx(err);
            };
        }

        // ------------------------------------------------------------ events
        private void OnLoaded()
        {
            // Saved credentials and the remember flag come from the controller and fill the login
            // fields before the first focus is chosen.
            string u, p; bool rem;
            _controller.GetLoginPrefill(out u, out p, out rem);
            _user.Text = u;
            _pass.Text = p;
            _remember.Checked = rem;
            _keepOpen.Checked = _controller.Prefs.KeepOpenAfterLaunch;
            // The page-ready signal is what lets the controller start its work, so it must be sent
            // only after the event handlers are wired.
            if (!_pageReadySent)
            {
                _pageReadySent = true;
                _controller.OnPageReady();
            }
            RenderInfo();
            // In self-test mode the form closes itself after 800 ms. A passed flag and a log file
            // are written only when the fallback was forced and some strings loaded.
            if (_options.SelfTest)
            {
                if (_options.ForceFallback)
                {
                    if (_s.Count > 0)
                    {
                        App.SelfTestPassed = true;
                        try
                        {
                            LauncherPaths.EnsureDir(App.LogsDir);
                            // Writes one summary line with the time, UI language, string count,
                            // available languages and controller state.
                            File.WriteAllText(Path.Combine(App.LogsDir, "fallback-selftest.txt"),
                                "fallback OK " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " uiLang=" + _s.Lang
                                + " strings=" + _s.Count + " langs=" + string.Join(",", _controller.Langs)
                                + " state=" + _controller.State + Environment.NewLine);
                        }
                        catch { }
                    }
                }
                Timer t = new Timer { Interval = 800 };
                t.Tick += delegate { t.Stop(); Close(); };
                t.Start();
            }
            // Focus goes to the first empty field: the user box, then the password box.
            if (_user.Text.Length == 0) _user.Focus();
            else if (_pass.Text.Length == 0) _pass.Focus();
        }

        /// <summary>
        /// Derives every state-dependent control from _state, the controller's running flag and
        /// preferences, and the stored error and detail texts, so it can be called again at any
        /// time.
        /// </summary>
        private void RenderState()
        {
            bool running = _controller.IsRunning;
            string key = "state." + _state;
            // The key is built from the enum name, for example "state.Ready". The raw name is
            // shown when no string exists for that key.
            _stateTitle.Text = _s.Has(key) ? _s.T(key) : _state.ToString();
            _stateTitle.ForeColor = _state == SessionState.Ready || _state == SessionState.Restarting ? Ok
                : _state == SessionState.Error || _state == SessionState.IntegrityFailed ? Err
                : (_state == SessionState.Maintenance || _state == SessionState.UpdateRequired || _state == SessionState.SelfUpdating ? Gold : Color.White);

            // These checking and planning states have no measurable progress, so the bar switches
            // to a marquee.
            bool indeterminate = _state == SessionState.CheckingConfig || _state == SessionState.CheckingVersion
                || _state == SessionState.Planning || _state == SessionState.CheckingIntegrity;
            _bar.Style = indeterminate ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            // States that mean the work is done fill the bar, because no final progress event is
            // guaranteed to reach 100.
            if (_state == SessionState.Ready || _state == SessionState.UpToDate || _state == SessionState.Restarting) _bar.Value = 100;

            // Cancel is hidden while integrity is being checked, even though the controller
            // reports it is running.
            _cancel.Visible = running && _state != SessionState.CheckingIntegrity;
            _retry.Visible = _state == SessionState.Error || _state == SessionState.Cancelled;
            _repair.Visible = _state == SessionState.IntegrityFailed;
            // Update is offered only when idle, with a language chosen, and when the controller
            // allows updates.
            _update.Visible = _state == SessionState.Idle && _controller.Prefs.Lang != null && _controller.AllowUpdate;
            _verify.Enabled = !running;
            _play.Enabled = _state == SessionState.Ready;
            _play.BackColor = _play.Enabled ? Gold : Color.FromArgb(96, 70, 30);
            _play.ForeColor = _play.Enabled ? Color.FromArgb(26, 13, 0) : Color.FromArgb(150, 132, 100);
            _play.Text = _state == SessionState.Ready ? _s.T("login.play") : (running ? _s.T("login.updating") : _s.T("login.play"));

            string err = _s.Tx(_lastError);
            string detail = _s.Tx(_stateDetailText);
            _error.Text = err;
            // Hides the detail when it repeats the error text, so the same message is not shown
            // twice.
            _stateDetail.Text = err.Length > 0 && detail == err ? string.Empty : detail;

            // Repacks the visible buttons from the left with a 6-pixel gap, so hidden buttons
            // leave no holes.
            int bx = S(18);
            foreach (Button b in new Button[] { _cancel, _retry, _repair, _update, _verify, _diag, _logs })
            {
                if (!b.Visible) continue;
                b.Left = bx;
                bx += b.Width + S(6);
            }
        }

        private void RenderProgress(UpdateProgress p)
        {
            // Byte counts take priority over file counts. For example, 30 of 120 MB gives 0.25 and
            // a bar value of 25, and with no totals the fraction is 0.
            double frac = p.BytesTotal > 0 ? (double)p.BytesDone / p.BytesTotal
                : (p.FilesTotal > 0 ? (double)p.FilesDone / p.FilesTotal : 0);
            // Setting Value while the bar is a marquee would have no visible effect, so it is
            // skipped.
            if (_bar.Style != ProgressBarStyle.Marquee)
                _bar.Value = Math.Max(0, Math.Min(100, (int)Math.Round(frac * 100)));

            List<string> parts = new List<string>();
            // The first segment depends on the phase: verify counts, a self-update label, index
            // checking when no byte total exists yet, or plain file counts.
            if (_state == SessionState.Verifying)
                parts.Add(_s.F("progress.verifying", p.FilesDone, p.FilesTotal));
            else if (p.Phase == UpdatePhase.SelfUpdate) parts.Add(_s.T("progress.selfUpdate"));
            else if (p.Phase == UpdatePhase.Index && p.BytesTotal == 0) parts.Add(_s.F("progress.checking", p.FilesDone, p.FilesTotal));
            else parts.Add(_s.F("progress.files", p.FilesDone, p.FilesTotal));
            if (p.BytesTotal > 0) parts.Add(LauncherController.FormatBytes(p.BytesDone) + " / " + LauncherController.FormatBytes(p.BytesTotal));
            // The speed is divided by 1024 × 1024 and printed with two decimals in invariant
            // culture; for example, 3,145,728 bytes per second shows as 3.00 MB/s.
            if (p.BytesPerSecond > 0) parts.Add((p.BytesPerSecond / (1024 * 1024)).ToString("0.00", CultureInfo.InvariantCulture) + " MB/s");
            // Whole minutes are followed by two-digit seconds, so an ETA of 1 h 5 min 7 s reads
            // "65:07". It appears only while the speed is positive.
            if (p.Eta.HasValue && p.BytesPerSecond > 0) parts.Add(_s.F("progress.eta", ((int)p.Eta.Value.TotalMinutes).ToString(CultureInfo.InvariantCulture) + p.Eta.Value.ToString("\\:ss")));
            if (p.Errors > 0) parts.Add(_s.F("progress.errors", p.Errors));
            if (!String.IsNullOrEmpty(p.CurrentFile)) parts.Add(p.CurrentFile);
            // Missing parts are skipped, so the line holds only what the progress event supplies.
            _progressText.Text = String.Join("  ·  ", parts.ToArray());
        }

        /// <summary>
        /// Builds the footer from the launcher version, channel, sub-path, integrity, applied file
        /// count and config origin. It then re-syncs the keep-open box, the language list and the
        /// state view.
        /// </summary>
        private void RenderInfo()
        {
            LauncherConfig cfg = _controller.EffectiveConfig;
            UpdateSessionResult result = _controller.LastResult;
            string lang = _controller.Prefs.Lang;
            List<string> parts = new List<string> { _s.F("foot.launcher", ConfigLoadResult.LauncherVersion) };
            // The channel appears only when a language is saved and the config resolves a channel
            // for it.
            if (lang != null && cfg.ChannelFor(lang, null) != null) parts.Add(_s.F("foot.channel", cfg.ChannelFor(lang, null)));
            if (result != null && result.SubPath.Length > 0) parts.Add(result.SubPath.TrimStart('/'));
            IntegrityResult iv = result != null ? result.Integrity : null;
            // Uses a localised name such as "foot.integrity.<status>" when one exists, else the
            // raw status. With no result yet it shows the not-available text.
            parts.Add(_s.F("foot.integrity", iv != null ? TOr("foot.integrity." + iv.Status, iv.Status.ToString()) : _s.T("foot.na")));
            if (result != null && result.AppliedCount > 0) parts.Add(_s.F("foot.files", result.AppliedCount));
            ConfigLoadResult c = _controller.Config;
            // Shows the source and signature separated by a slash, each localised when possible,
            // or a pending text until the config has loaded.
            parts.Add(_s.F("foot.config", c != null ? TOr("foot.source." + c.Source, c.Source.ToString()) + "/" + TOr("foot.sig." + c.Signature, c.Signature.ToString()) : _s.T("foot.pending")));
            _foot.Text = String.Join(" · ", parts.ToArray());
            _keepOpen.Checked = _controller.Prefs.KeepOpenAfterLaunch;
            RenderLangs();
            RenderState();
        }

        /// <summary>
        /// Returns the localised string when the key exists, or the given fallback text.
        /// </summary>
        private string TOr(string key, string fallback) { return _s.Has(key) ? _s.T(key) : fallback; }

        private void RenderStatus(ServerStatus s)
        {
            // A null status means the first check is still running; a status that is not Known
            // means the check gave no answer.
            if (s == null || !s.Known)
            {
                _status.Text = "●  " + (s == null ? _s.T("status.checking") : _s.T("status.unknown"));
                _status.ForeColor = Muted;
                return;
            }
            // Anything other than an explicit true for login counts as offline.
            bool online = s.Login == true;
            string text = online ? _s.T("status.online") : _s.T("status.offline");
            if (online && s.Online.HasValue) text += "  ·  " + _s.F("status.players", s.Online.Value);
            // Zone flags are counted as open or total; for example, [true, false, true] shows 2 of
            // 3. A TCP-only source with no zones gets its own note.
            if (s.Zones.Count > 0)
            {
                int openZones = 0;
                foreach (bool z in s.Zones) if (z) openZones++;
                text += "  ·  " + _s.F("status.zones", openZones, s.Zones.Count);
            }
            else if (s.Source == "tcp") text += "  ·  " + _s.T("status.tcp");
            _status.Text = "●  " + text;
            _status.ForeColor = online ? Ok : Err;
        }

        private void RenderNews(NewsResult r)
        {
            // Both lists are cleared together so row indexes stay aligned with _newsItems.
            _news.Items.Clear();
            _newsItems.Clear();
            _newsHead.Text = _s.T("news.title").ToUpperInvariant();
            // The two placeholder rows are added only to the list box, so a double-click on them
            // opens nothing.
            if (r == null || r.Items.Count == 0)
            {
                _news.Items.Add(_s.T("news.empty.title"));
                _news.Items.Add(_s.T("news.empty.text"));
                return;
            }
            foreach (NewsItem it in r.Items)
            {
                _newsItems.Add(it);
                // The tag is looked up as "news.tag.<tag>" and upper-cased.
                string tag = _s.T("news.tag." + it.Tag).ToUpperInvariant();
                // Titles follow the current UI language, so RenderNews is re-run from ApplyStrings
                // after a language switch.
                _news.Items.Add("[" + tag + "] " + (it.Date != null ? it.Date + "  " : string.Empty) + it.TitleFor(_controller.UiLang));
            }
            // Marks the header when the news came from the cache rather than a fresh fetch.
            if (r.Source == NewsSource.Cache) _newsHead.Text = _s.T("news.title").ToUpperInvariant() + "  (" + _s.T("news.cached") + ")";
        }

        // ------------------------------------------------------------ actions
        private void Play()
        {
            // The controller answers with a JSON string, which JavaScriptSerializer turns into a
            // dictionary of string keys.
            string json = _controller.Play(_user.Text, _pass.Text, _remember.Checked);
            var res = new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            // Only a boolean true under "ok" counts as success; anything else falls through to the
            // error handling.
            if (res != null && res.ContainsKey("ok") && (res["ok"] is bool && (bool)res["ok"]))
            {
                _playNote.Text = _s.T("login.launching");
                return;
            }
            // The error code, message key and argument array are rebuilt into a UiText. If there
            // is no error code, the generic failure text is shown.
            string code = res != null && res.ContainsKey("error") ? Convert.ToString(res["error"]) : null;
            string key = res != null && res.ContainsKey("key") ? res["key"] as string : null;
            object[] args = res != null && res.ContainsKey("args") ? res["args"] as object[] : null;
            _playNote.Text = code != null ? _s.Tx(new UiText(key, code, args)) : _s.T("login.failed");
        }

        /// <summary>
        /// A combo-box entry whose ToString supplies the displayed name while Code carries the
        /// language code.
        /// </summary>
        private sealed class LangItem
        {
            public LangItem(string code, string name) { Code = code; Name = name; }
            public string Code { get; private set; }
            public string Name { get; private set; }
            public override string ToString() { return Name; }
        }

        /// <summary>
        /// The game language is always saved. The UI language switches only when the string tables
        /// support that code.
        /// </summary>
        private void OnLangChosen(string code)
        {
            _controller.SetLang(code);
            if (UiStrings.IsSupported(code)) _controller.SetUiLang(code);
        }

        /// <summary>
        /// The first close attempt is cancelled while the controller stops; a later close with
        /// _closingArmed set goes through.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            if (_closingArmed) return;
            // A false return means there is nothing to wait for, so the close is allowed right
            // away. A true return means the callback will close the form once stopping is done.
            if (!_controller.StopAndThen(delegate { _closingArmed = true; if (!IsDisposed) Close(); }))
            {
                _closingArmed = true;
                return;
            }
            // Cancels this close and starts a six-second timer that forces the close if the
            // controller's callback has not already done so.
            e.Cancel = true;
            Timer t = new Timer { Interval = 6000 };
            t.Tick += delegate { t.Stop(); if (!_closingArmed) { _closingArmed = true; if (!IsDisposed) Close(); } };
            t.Start();
        }
    }
}
