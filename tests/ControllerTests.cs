/*
 * Drives LauncherController end to end against a local test HTTP server and the real game folder,
 * reading each page message as a JSON dictionary. Controller installs the UiThread context before
 * building the controller, so its posted callbacks queue up. Pump drains that queue and sleeps
 * until a condition holds. The constructor redirects XDG_DATA_HOME and Clean clears the Scratch
 * names before and after each test. The tests cover choosing a language, verification, client.ini
 * settings and login prefill.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Launcher.Core;
using Launcher.Core.Game;
using Launcher.Core.Protocol;
using Launcher.Core.State;
using Launcher.Core.Update;
using Launcher.UI;
using Launcher.UI.Bridge;
using Xunit;

namespace Launcher.Tests
{
    /// <summary>
    /// The controller as the windows drive it: its callbacks run on this thread, in order (Mono's
    /// Windows Forms context may swap two posts), over the exe's folder (LauncherPaths.Default),
    /// which each test leaves as it found it.
    /// </summary>
    public class ControllerTests : IDisposable
    {
        /// <summary>
        /// This is the folder the controller works in. Scratch lists every name these tests may
        /// create there, so Clean can remove each one.
        /// </summary>
        private static readonly string Dir = LauncherPaths.GameDir;
        private static readonly string[] Scratch = { "GFFeatures.ini", "connect.ini", "client.ini", "data", "launcher" };
        private readonly TempDir _home = new TempDir();
        /// <summary>
        /// Holds every message the controller raised, in the order the handler ran. Assertions
        /// search this list.
        /// </summary>
        private readonly List<Dictionary<string, object>> _messages = new List<Dictionary<string, object>>();
        private readonly UiThread _ui = new UiThread();

        /// <summary>
        /// Post only queues the callback, so nothing runs until Pump dequeues it on the test
        /// thread, first in, first out.
        /// </summary>
        private sealed class UiThread : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Work = new ConcurrentQueue<Action>();
            public override void Post(SendOrPostCallback d, object state) { Work.Enqueue(() => d(state)); }
        }

        public ControllerTests()
        {
            // Points the variable at a fresh temp folder, so anything resolved through it starts
            // empty in each test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _home.Path);
            // Cleaning first as well means leftovers from an aborted earlier run cannot decide the
            // outcome.
            Clean();
        }

        public void Dispose()
        {
            Clean();
            _home.Dispose();
        }

        private static void Clean()
        {
            foreach (string name in Scratch)
            {
                string p = Path.Combine(Dir, name);
                // Each name is tried as a directory first and otherwise as a file. The true
                // argument deletes a directory's contents recursively.
                if (Directory.Exists(p)) Directory.Delete(p, true);
                else if (File.Exists(p)) File.Delete(p);
            }
        }

        private LauncherController Controller(params string[] args)
        {
            // The controller posts to the context it is created on, as on a window's thread.
            SynchronizationContext.SetSynchronizationContext(_ui);
            // The argv is parsed as the exe would parse it, the log is kept in memory, and an
            // empty delegate fills the last argument.
            var c = new LauncherController(LaunchOptions.Parse(args), Launcher.Core.Diag.Log.Memory(), delegate { });
            c.Message += m =>
            {
                // Serialising with LauncherController.Json and parsing back lets the tests see the
                // exact JSON shape the page receives.
                var message = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(LauncherController.Json(m));
                // Marks a message that reached the page off the window's thread.
                if (SynchronizationContext.Current != _ui) message["offThread"] = true;
                _messages.Add(message);
            };
            return c;
        }

        /// <summary>
        /// Parses the JSON string that controller calls such as SetLang, Play or SetClientSettings
        /// return.
        /// </summary>
        private static Dictionary<string, object> Reply(string json) => (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);

        private void Pump(Func<bool> done)
        {
            // At most 3000 rounds of about 10 ms each, roughly 30 seconds plus work time. A
            // timeout then shows up as a failed state assertion in the caller.
            for (int i = 0; i < 3000 && !done(); i++)
            {
                while (_ui.Work.TryDequeue(out Action a)) a();
                // DoEvents also pumps the Windows Forms message queue, for posts that go through
                // it rather than through _ui.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void FirstLoad_AsksForLanguage_ThenSetLangWritesIniAndChecks()
        {
            using (var server = new TestHttpServer())
            {
                var channel = new TestChannel(server) { Root = "live_en" }.Add("data\\ctl.txt", "x").Add("data\\Translate_EN\\T_Item.ini", "i");
                channel.Publish();
                // --mirror points patching at the test server, whose live_en channel holds one
                // data file and one English translation file. --no-remote-config keeps the
                // controller from fetching a config.
                var c = Controller("--mirror", server.Url, "--no-remote-config");
                // With no language saved, page-ready only asks for one. No check starts, the state
                // stays Idle and the detail key is msg.needLang.
                c.OnPageReady();
                Assert.Contains(_messages, m => (string)m["type"] == "needLang");
                Assert.False(c.IsRunning);
                Assert.Equal(SessionState.Idle, c.State);
                Assert.Equal("msg.needLang", c.StateDetailText.Key);

                // German is refused with msg.langInvalid and GFFeatures.ini is not created. Play
                // before any check answers not_ready.
                var refused = Reply(c.SetLang("de"));
                Assert.False((bool)refused["ok"]);
                Assert.Equal("msg.langInvalid", refused["key"]);
                Assert.False(File.Exists(Path.Combine(Dir, "GFFeatures.ini")));

                var play0 = Reply(c.Play("a", "b", false));
                Assert.Equal("not_ready", play0["code"]);

                // The code is trimmed and matched without regard to case. The ini stores it upper
                // case and the prefs lower case. The reply asks for a recheck, which Pump waits
                // out until the state is Ready and ctl.txt has been downloaded.
                var set = Reply(c.SetLang(" EN "));
                Assert.True((bool)set["ok"]);
                Assert.True((bool)set["recheck"]);
                Assert.Equal("EN", LangIni.ReadRaw(Path.Combine(Dir, "GFFeatures.ini")));
                Assert.Equal("en", LauncherPrefs.Load(new ClientPaths(Dir).PrefsFile).Lang);
                Pump(() => c.LastResult != null && !c.IsRunning);
                Assert.True(c.State == SessionState.Ready, c.State + " " + c.StateDetail);
                Assert.Equal("x", File.ReadAllText(Path.Combine(Dir, "data", "ctl.txt")));

                // Once Ready, a user with an empty password gets code login. An empty user gets
                // code config with msg.playBadServer, and connect.ini is still absent afterwards.
                Assert.Equal("login", Reply(c.Play("player1", "", false))["code"]);
                var badServer = Reply(c.Play("", "", false));
                Assert.Equal("config", badServer["code"]);
                Assert.Equal("msg.playBadServer", badServer["key"]);
                Assert.False(File.Exists(Path.Combine(Dir, "connect.ini")));
            }
        }

        [Fact]
        public void VerifyOption_VerifiesOnceAfterTheFirstCheckReportsItsWalkAsIndex()
        {
            using (var server = new TestHttpServer())
            {
                new TestChannel(server) { Root = "live_en" }.Add("data\\ctl.txt", "x").Add("data\\Translate_EN\\T_Item.ini", "i").Publish();
                // --verify asks for one verification after the first check. The asserts require an
                // Index phase from the check's walk, exactly one successful verify, a Verifying
                // phase, and no message delivered off the UI thread.
                var c = Controller("--mirror", server.Url, "--no-remote-config", "--lang", "en", "--verify");
                c.OnPageReady();
                Pump(() => _messages.Exists(m => (string)m["type"] == "verify") && !c.IsRunning);
                Assert.Contains(_messages, m => (string)m["type"] == "progress" && (string)m["phase"] == "Index");
                var verify = _messages.FindAll(m => (string)m["type"] == "verify");
                Assert.True((bool)Assert.Single(verify)["ok"]);
                Assert.Equal(SessionState.Ready, c.State);
                Assert.Contains(_messages, m => (string)m["type"] == "progress" && (string)m["phase"] == "Verifying");
                Assert.DoesNotContain(_messages, m => m.ContainsKey("offThread"));
            }
        }

        [Fact]
        public void Verify_DamageWithoutALanguage_EndsIdleAfterTheRefusedRepair()
        {
            var paths = new ClientPaths(Dir);
            // The applied manifest lists a file that does not exist on disk, so verification finds
            // damage. No language is set, so the repair that follows is refused.
            AppliedManifest.FromEntries(paths.AppliedManifestFile, new[] { new ManifestEntry("\\data\\gone.txt", "0", 4, 1) }).Save();
            var c = Controller("--no-remote-config");
            // Verify returns true when it starts. The outcome arrives as a verify message with ok
            // false plus an error with code lang, and the state returns to Idle.
            Assert.True(c.Verify());
            Pump(() => _messages.Exists(m => (string)m["type"] == "verify") && !c.IsRunning);
            Assert.False((bool)_messages.Find(m => (string)m["type"] == "verify")["ok"]);
            Assert.Contains(_messages, m => (string)m["type"] == "error" && (string)m["code"] == "lang");
            Assert.Equal(SessionState.Idle, c.State);
        }

        [Fact]
        public void ClientSettings_RefusalsAndWrite()
        {
            var c = Controller("--no-remote-config");
            // Until client.ini exists, every write is refused with code missing.
            Assert.Equal("missing", Reply(c.SetClientSettings("{\"ShadowLevel\":2}"))["code"]);
            string ini = Path.Combine(Dir, "client.ini");
            File.WriteAllText(ini, "[Option]\r\nShadowLevel=1\r\nOther=5\r\n");
            // A JSON array is not an object and is refused as invalid JSON. ShadowLevel 9 is out
            // of range, and the error carries the setting name as its first argument.
            Assert.Equal("msg.settingsInvalidJson", Reply(c.SetClientSettings("[1]"))["key"]);
            var range = Reply(c.SetClientSettings("{\"ShadowLevel\":9}"));
            Assert.Equal("invalid", range["code"]);
            Assert.Equal("msg.settingOutOfRange", range["key"]);
            Assert.Equal("ShadowLevel", ((object[])range["args"])[0]);
            // Keys match without regard to case and are written in their known spelling. The
            // existing line keeps its place, the unrelated Other survives, and the new key is
            // appended at the end of the section with CRLF kept.
            var ok = Reply(c.SetClientSettings("{\"shadowlevel\":2,\"BGMValoume\":0.5}"));
            Assert.True((bool)ok["ok"]);
            Assert.Equal("[Option]\r\nShadowLevel=2\r\nOther=5\r\nBGMValoume=0.5\r\n", File.ReadAllText(ini));
            var read = Reply(c.GetClientSettingsJson());
            // Values come back as JSON numbers, hence the conversion.
            Assert.Equal(2, Convert.ToInt32(((Dictionary<string, object>)read["values"])["ShadowLevel"]));
        }

        [Fact]
        public void LoginPrefill_CommandLineThenSavedThenLastUser()
        {
            // Credentials given with -a and -p win and are reported as source argv.
            var argv = Reply(Controller("-a", "cli", "-p", "pw").GetLoginPrefill());
            Assert.Equal("argv", argv["source"]);
            Assert.Equal("cli", argv["user"]);

            // With RememberLogin false and no stored credential, only the last user is offered,
            // with an empty password and source none.
            var prefs = new LauncherPrefs { LastUser = "last", RememberLogin = false };
            prefs.Save(new ClientPaths(Dir).PrefsFile);
            var none = Reply(Controller().GetLoginPrefill());
            Assert.Equal("none", none["source"]);
            Assert.Equal("last", none["user"]);
            Assert.Equal("", none["pass"]);

            // A stored credential fills both fields as source saved. A user given on the command
            // line still takes precedence, even without -p.
            CredentialStore.Default.Save("saved", "s3cret");
            var saved = Reply(Controller().GetLoginPrefill());
            Assert.Equal("saved", saved["source"]);
            Assert.Equal("s3cret", saved["pass"]);
            Assert.Equal("argv", Reply(Controller("-a", "cli").GetLoginPrefill())["source"]);
        }
    }
}
