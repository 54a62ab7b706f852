/*
 * Hosts the launcher page in a WebView2 control and relays calls between it and
 * LauncherController. Loading the form starts InitAsync, which creates the WebView2 environment,
 * routes every request under Origin to OnResourceRequested and navigates there. Page messages pass
 * through OnWebMessage and Call to the controller; each reply, like every controller Message
 * event, goes back through PostToPage on the window thread. Closing waits for the controller to
 * stop, with a 6-second fallback, and the self-test and screenshot modes close the window by
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Launcher.Core;
using Launcher.Core.Lang;
using Launcher.UI.Bridge;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Launcher.UI.Hosting
{
    /// <summary>
    /// La ventana WebView2: muestra la página del launcher (recurso Launcher.UI.page.html, servida
    /// en https://launcher.local/) y hace de puente con <see cref="LauncherController"/>. Cada mensaje
    /// del controlador va a la página como JSON; la página pide {id, method, args} con
    /// chrome.webview.postMessage y recibe {type:"reply", id, result}.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Used both as the request filter prefix and as the navigation target, so the page and its
        /// image links are all answered by OnResourceRequested.
        /// </summary>
        public const string Origin = "https://launcher.local/";
        public const string PageResource = "Launcher.UI.page.html";

        private readonly LaunchOptions _options;
        private readonly LauncherController _controller;
        private readonly WebView2 _web = new WebView2 { Dock = DockStyle.Fill };
        private readonly JavaScriptSerializer _json = new JavaScriptSerializer();
        /// <summary>
        /// Set in InitAsync before the request filter is added; OnResourceRequested needs it to
        /// build every response.
        /// </summary>
        private CoreWebView2Environment _env;
        /// <summary>
        /// Whether the latest navigation succeeded; a self-test only finishes on a bridge call made
        /// after the page loaded.
        /// </summary>
        private bool _pageLoaded;
        /// <summary>
        /// Once true, OnFormClosing lets the close go through instead of deferring it.
        /// </summary>
        private bool _closingArmed;
        /// <summary>
        /// Limits SelfTestAnswered to a single run, since the page keeps calling the bridge.
        /// </summary>
        private bool _selfTestDone;

        public MainForm(LaunchOptions options, string webView2Version)
        {
            _options = options;
            // The controller receives a callback that closes this form.
            _controller = new LauncherController(options, App.Log, delegate { Close(); });
            Text = Strings().T("app.title");
            Icon = AppIcon.Load();
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1100, 680);
            MinimumSize = new Size(900, 600);
            BackColor = Color.FromArgb(19, 10, 11);
            Controls.Add(_web);
            App.Log.Info("WebView2 " + webView2Version);

            _controller.Message += PostToPage;
            // Strings reloads the tables on each call, so the title follows the new UI language.
            _controller.UiLangChanged += delegate { Text = Strings().T("app.title"); };
            // InitAsync catches every exception inside its own body, so this async handler does
            // not rethrow startup failures.
            Load += async delegate { await InitAsync(); };
            FormClosing += OnFormClosing;
        }

        private UiStrings Strings()
        {
            // Builds a fresh UiStrings on every call with no caching, reading the embedded tables
            // plus the override folder when that folder exists, so files edited there take effect
            // on the next call.
            return UiLanguage.Load(_controller.UiLang, Directory.Exists(LauncherPaths.UiOverrideDir) ? LauncherPaths.UiOverrideDir : null);
        }

        private async Task InitAsync()
        {
            try
            {
                // A null runtime folder uses the installed WebView2 runtime; profile data goes
                // under the launcher's local app-data folder.
                _env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(LauncherPaths.LocalAppDataDir, "WebView2"));
                await _web.EnsureCoreWebView2Async(_env);
                CoreWebView2 core = _web.CoreWebView2;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsStatusBarEnabled = false;
                // With the "*" pattern and All contexts, every request to Origin, of any resource
                // type, is answered by OnResourceRequested.
                core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += OnResourceRequested;
                core.WebMessageReceived += OnWebMessage;
                // Requests for new windows are cancelled and the URI is handed to OpenExternal
                // instead.
                core.NewWindowRequested += (s, e) => { e.Handled = true; LauncherController.OpenExternal(e.Uri); };
                core.NavigationCompleted += OnNavigationCompleted;
                core.Navigate(Origin + "index.html");
            }
            catch (Exception ex)
            {
                App.Log.Error("WebView2: no se pudo iniciar la página", ex);
                // In the unattended modes nothing else would close the window, so it closes here.
                if (_options.SelfTest || _options.Screenshot != null) Close();
            }
        }

        /// <summary>La página sale del recurso del exe; newsimg/ de las imágenes de noticias en disco.</summary>
        private void OnResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            string path = new Uri(e.Request.Uri).AbsolutePath.TrimStart('/');
            Stream body = null;
            string type = "text/html; charset=utf-8";
            if (path.Length == 0 || path == "index.html")
            {
                body = Assembly.GetExecutingAssembly().GetManifestResourceStream(PageResource);
            }
            else if (path.StartsWith("newsimg/", StringComparison.Ordinal))
            {
                // GetFileName keeps only the last segment, so "newsimg/x/a.png" looks up a.png
                // directly in NewsImageDir.
                string name = Path.GetFileName(path.Substring("newsimg/".Length));
                string file = Path.Combine(_controller.NewsImageDir, name);
                if (name.Length > 0 && File.Exists(file))
                {
                    // The whole file is read into memory first, so no file handle stays open while
                    // WebView2 reads the response.
                    body = new MemoryStream(File.ReadAllBytes(file));
                    // The MIME type follows the extension: "a.png" gives image/png and "a.jpg" is
                    // rewritten to image/jpeg.
                    type = "image/" + Path.GetExtension(name).TrimStart('.').Replace("jpg", "jpeg");
                }
            }
            // Anything else, including a missing page resource or image, gets an empty 404.
            e.Response = body == null
                ? _env.CreateWebResourceResponse(null, 404, "Not Found", string.Empty)
                : _env.CreateWebResourceResponse(body, 200, "OK", "Content-Type: " + type);
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Overwritten on every navigation, so it reflects only the latest one.
            _pageLoaded = e.IsSuccess;
            if (!e.IsSuccess) App.Log.Warn("WebView2: la página no cargó (" + e.WebErrorStatus + ")");
            // The screenshot timer starts even when navigation failed, so the run still ends with
            // a capture attempt and a close.
            if (_options.Screenshot != null)
            {
                var t = new Timer { Interval = _options.ScreenshotDelayMs };
                // Stopping first keeps a later tick from starting a second capture while this one
                // is awaited.
                t.Tick += async delegate { t.Stop(); await CaptureAsync(); };
                t.Start();
            }
        }

        private async Task CaptureAsync()
        {
            try
            {
                // A relative screenshot path resolves against the current directory, and missing
                // folders are created.
                string target = Path.GetFullPath(_options.Screenshot);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (var fs = new FileStream(target, FileMode.Create, FileAccess.Write))
                    await _web.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs);
                // Set only once the PNG was written; the form closes either way.
                App.ScreenshotDone = true;
            }
            catch (Exception ex) { App.Log.Error("captura", ex); }
            Close();
        }

        private void PostToPage(object message)
        {
            // CoreWebView2 solo responde en el hilo de la ventana; el progreso de Verify llega de un hilo del pool.
            if (InvokeRequired) { BeginInvoke(new Action<object>(PostToPage), message); return; }
            // Before InitAsync finishes, CoreWebView2 is null and the message is dropped rather
            // than queued.
            try { _web.CoreWebView2?.PostWebMessageAsJson(LauncherController.Json(message)); }
            catch (Exception ex) { App.Log.Warn("post a la página: " + ex.Message); }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // JavaScriptSerializer yields a Dictionary for a JSON object; any other payload is
            // ignored without a reply.
            var request = _json.DeserializeObject(e.WebMessageAsJson) as Dictionary<string, object>;
            if (request == null) return;
            object id;
            // The id is echoed back unchanged, or null when absent, so the page can match the
            // reply to its request.
            request.TryGetValue("id", out id);
            string method = request.TryGetValue("method", out object m) ? m as string : null;
            // JSON arrays deserialize as object[]; a missing or non-array args becomes empty, and
            // the s and b helpers then return their defaults.
            object[] args = request.TryGetValue("args", out object a) && a is object[] list ? list : new object[0];
            object result;
            try { result = Call(method, args); }
            catch (Exception ex)
            {
                App.Log.Error("puente: " + method, ex);
                // An exception from the controller becomes an {ok:false, error} result, so the
                // page still gets a reply for its id.
                result = new { ok = false, error = ex.Message };
            }
            PostToPage(new { type = "reply", id = id, result = result });
            // The first reply sent after a successful load marks the self-test as answered.
            if (_options.SelfTest && _pageLoaded && !_selfTestDone) SelfTestAnswered();
        }

        /// <summary>Los miembros del controlador que la página puede llamar; los que devuelven JSON van ya como objeto.</summary>
        private object Call(string method, object[] a)
        {
            // s(i) returns a string argument as is, re-serializes any other non-null value to JSON
            // (an object sent to SetClientSettings arrives as a JSON string), and returns null
            // past the end. b(i) is true only for a boolean true; anything else gives false.
            Func<int, string> s = i => i < a.Length ? a[i] as string ?? (a[i] == null ? null : _json.Serialize(a[i])) : null;
            Func<int, bool> b = i => i < a.Length && a[i] is bool v && v;
            switch (method)
            {
                case "OnPageReady": _controller.OnPageReady(); return true;
                case "StartUpdate": return _controller.StartUpdate();
                case "CancelUpdate": return _controller.CancelUpdate();
                case "Verify": return _controller.Verify();
                case "Repair": return _controller.Repair();
                // Controller methods that return JSON strings go through Parse, so the reply
                // embeds an object instead of a quoted string.
                case "SetLang": return Parse(_controller.SetLang(s(0)));
                case "GetLangsJson": return Parse(_controller.GetLangsJson());
                case "SetUiLang": return Parse(_controller.SetUiLang(s(0)));
                case "GetUiLangJson": return Parse(_controller.GetUiLangJson());
                // Sends the whole table for the current UI language, override strings included.
                case "GetStrings": return Strings().Table;
                case "SetShowNews": return Parse(_controller.SetShowNews(b(0)));
                case "RefreshNews": return _controller.RefreshNews();
                case "RefreshStatus": return _controller.RefreshStatus();
                case "GetNewsJson": return Parse(_controller.GetNewsJson());
                case "GetStatusJson": return Parse(_controller.GetStatusJson());
                case "GetInfoJson": return Parse(_controller.GetInfoJson());
                case "GetStateJson": return Parse(_controller.GetStateJson());
                case "GetClientSettingsJson": return Parse(_controller.GetClientSettingsJson());
                case "SetClientSettings": return Parse(_controller.SetClientSettings(s(0)));
                case "GetLoginPrefill": return Parse(_controller.GetLoginPrefill());
                case "Play": return Parse(_controller.Play(s(0), s(1), b(2)));
                case "SetKeepOpen": return Parse(_controller.SetKeepOpen(b(0)));
                case "CopyDiagnostics": return _controller.CopyDiagnostics();
                case "OpenLogs": return _controller.OpenLogs();
                case "OpenExternal": return LauncherController.OpenExternal(s(0));
                // An unknown or null method gets an error result instead of an exception.
                default: return new { ok = false, error = "método desconocido: " + method };
            }
        }

        private object Parse(string json)
        {
            // A null from the controller stays null in the reply.
            return json == null ? null : _json.DeserializeObject(json);
        }

        /// <summary>
        /// La página cargó y contestó por el puente. Con --selftest-play se espera además a que el
        /// juego se lance (o falle) y se anota hasta dónde llegó; la ventana se cierra sola.
        /// </summary>
        private void SelfTestAnswered()
        {
            _selfTestDone = true;
            App.SelfTestPassed = true;
            // Without the play variant the window closes 800 ms later.
            if (!_options.SelfTestPlay)
            {
                var t = new Timer { Interval = 800 };
                t.Tick += delegate { t.Stop(); Close(); };
                t.Start();
                return;
            }
            // With the play variant the state is polled every 500 ms for up to 120 seconds; the
            // report is rewritten on each tick, so a timeout still records the last state seen.
            var deadline = DateTime.UtcNow.AddSeconds(120);
            var poll = new Timer { Interval = 500 };
            poll.Tick += delegate
            {
                App.SelfTestReport = "state=" + _controller.State + " launched=" + _controller.Launched
                    + (_controller.Launched ? " pid=" + _controller.LaunchedPid : string.Empty);
                if (_controller.Launched || DateTime.UtcNow > deadline)
                {
                    poll.Stop();
                    Close();
                }
            };
            poll.Start();
        }

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // This second pass, after the controller finished or the fallback fired, closes
            // normally.
            if (_closingArmed) return;
            // If StopAndThen returns false, the close proceeds at once; otherwise its callback
            // re-closes the form once the controller stops, skipping that when the form is already
            // disposed.
            if (!_controller.StopAndThen(delegate { _closingArmed = true; if (!IsDisposed) Close(); }))
            {
                _closingArmed = true;
                return;
            }
            // The first close is cancelled while the controller stops; after 6000 ms the timer
            // forces the close if the callback has not armed it yet.
            e.Cancel = true;
            var t = new Timer { Interval = 6000 };
            t.Tick += delegate { t.Stop(); if (!_closingArmed) { _closingArmed = true; if (!IsDisposed) Close(); } };
            t.Start();
        }
    }
}
