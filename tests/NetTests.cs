/*
 * Exercises the network side. ConfigLoader falls back from a remote launcher.json to its kept copy
 * and then to the embedded config, and versions compare numerically. StatusClient reads a status
 * JSON or probes the game server over TCP, HttpDownloader handles rate limits, 404s and mirror
 * failover, and ChannelClient reads a channel's version and file list. FreePort supplies a
 * loopback port with no listener, used as a mirror or server that is down.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Launcher.Core;
using Launcher.Core.Config;
using Launcher.Core.Diag;
using Launcher.Core.Net;
using Launcher.Core.Protocol;
using Launcher.Core.Web;
using Xunit;

namespace Launcher.Tests
{
    public class NetTests
    {
        private const string Published = "{\"launcher\":{\"minVersion\":\"2.2.10\",\"latestVersion\":\"2.3\"}," +
            "\"patch\":{\"channels\":{\"en\":\"remote_en\"}},\"game\":{\"server\":\"127.0.0.1,1\"}}";

        [Fact]
        public void Config_RemoteThenKeptCopyThenEmbedded()
        {
            // Deleting the kept copy first makes sure what is read comes from the server, not from
            // a previous run.
            File.Delete(ConfigLoader.CacheFile);
            var log = Log.Memory();
            using (var server = new TestHttpServer())
            {
                server.Put("launcher.json", Published);
                // Mirrors are tried in order. The first has no listener, so the second serves the
                // config and is reported as MirrorUsed. Game.Exe is set although the JSON has no
                // exe field.
                var remote = ConfigLoader.LoadAsync(new[] { "http://127.0.0.1:" + TestHttpServer.FreePort(), server.Url }, log, CancellationToken.None).Result;
                Assert.Equal(ConfigSource.Remote, remote.Source);
                Assert.Equal(server.Url, remote.MirrorUsed);
                Assert.Equal("remote_en", remote.Config.ChannelFor("EN"));
                Assert.Equal("GrandFantasia.exe", remote.Config.Game.Exe);
                Assert.True(remote.UpdateRequired);
                Assert.True(remote.UpdateAvailable);
            }
            string down = "http://127.0.0.1:" + TestHttpServer.FreePort();
            // With every mirror down, the copy kept from the earlier successful load is used and
            // the download error is still reported.
            var cached = ConfigLoader.LoadAsync(new[] { down }, log, CancellationToken.None).Result;
            Assert.Equal(ConfigSource.Cache, cached.Source);
            Assert.Equal("remote_en", cached.Config.ChannelFor("en"));
            Assert.NotNull(cached.Error);

            File.Delete(ConfigLoader.CacheFile);
            // With no mirror reachable and no kept copy, the embedded config is used and its
            // signature is Missing. An empty mirror list reports NotAttempted instead.
            var embedded = ConfigLoader.LoadAsync(new[] { down }, log, CancellationToken.None).Result;
            Assert.Equal(ConfigSource.Embedded, embedded.Source);
            Assert.Equal(SignatureState.Missing, embedded.Signature);
            Assert.Equal(SignatureState.NotAttempted, ConfigLoader.LoadAsync(new string[0], log, CancellationToken.None).Result.Signature);
            Assert.False(embedded.UpdateRequired);
            // The embedded config has channels for exactly these five of LangIni's supported
            // codes, listed in LangIni.Supported order.
            Assert.Equal(new[] { "en", "es", "fr", "pt", "tw" }, LangIniSupportedChannels(embedded.Config));
        }

        private static string[] LangIniSupportedChannels(LauncherConfig c)
        {
            var list = new System.Collections.Generic.List<string>();
            foreach (string code in Launcher.Core.Game.LangIni.Supported) if (c.ChannelFor(code) != null) list.Add(code);
            return list.ToArray();
        }

        [Theory]
        [InlineData("2.2.9", "2.2.9", 0)]
        [InlineData("2.2.9", "2.2.10", -1)]
        [InlineData("2.10", "2.9.9", 1)]
        [InlineData("2.2", "2.2.0", 0)]
        [InlineData("3.0-beta", "2.9", 1)]
        public void CompareVersions_Numeric(string a, string b, int sign)
        {
            // Parts compare as numbers, so 2.10 is newer than 2.9.9. A missing part equals zero,
            // and "3.0-beta" still ranks above 2.9.
            Assert.Equal(sign, Math.Sign(ConfigLoadResult.CompareVersions(a, b)));
        }

        [Fact]
        public void Status_FromJsonAndFromTcp()
        {
            using (var server = new TestHttpServer())
            {
                server.Put("status.json", "{\"login\":true,\"online\":42,\"zones\":[true,false,true],\"updated\":\"2026-12-01 10:00\"}");
                // A reachable status file fills Known, the online count, the per-zone flags and
                // the update time as given.
                var s = StatusClient.GetAsync(server.Url + "/status.json", null, CancellationToken.None).Result;
                Assert.True(s.Known);
                Assert.True(s.IsOnline);
                Assert.Equal(42, s.Online);
                Assert.Equal(new[] { true, false, true }, s.Zones);
                Assert.Equal("2026-12-01 10:00", s.UpdatedAt);
                // A missing status file gives an unknown result with an error.
                var missing = StatusClient.GetAsync(server.Url + "/none.json", "127.0.0.1,1", CancellationToken.None).Result;
                Assert.False(missing.Known);
                Assert.NotNull(missing.Error);
            }

            // Port 0 lets the system pick a free port. With an empty status URL the client probes
            // host,port over TCP and reports Login true when the connection succeeds.
            var open = new TcpListener(IPAddress.Loopback, 0);
            open.Start();
            try
            {
                var up = StatusClient.GetAsync("", "127.0.0.1," + ((IPEndPoint)open.LocalEndpoint).Port, CancellationToken.None).Result;
                Assert.Equal("tcp", up.Source);
                Assert.True(up.Login);
            }
            finally { open.Stop(); }
            // A port with no listener gives a tcp result with Login false and an error. A server
            // string that does not parse leaves the result unknown.
            var closed = StatusClient.GetAsync(null, "127.0.0.1," + TestHttpServer.FreePort(), CancellationToken.None).Result;
            Assert.Equal("tcp", closed.Source);
            Assert.False(closed.Login);
            Assert.NotNull(closed.Error);
            Assert.False(StatusClient.GetAsync(null, "not a server", CancellationToken.None).Result.Known);
        }

        [Fact]
        public void Download_RespectsRateLimit()
        {
            using (var server = new TestHttpServer())
            using (var d = new TempDir())
            {
                server.Put("big.bin", new byte[256 * 1024]);
                // The limiter takes bytes per second, and the expected size passed below matches
                // the 256 KB file served.
                var http = new HttpDownloader(new[] { server.Url }) { Limiter = new RateLimiter(512 * 1024) };
                var sw = Stopwatch.StartNew();
                var r = http.DownloadToFileAsync(m => m + "/big.bin", d.File("big.bin"), 256 * 1024, null, CancellationToken.None).Result;
                sw.Stop();
                Assert.Equal(256 * 1024, r.Bytes);
                // 256 KB at 512 KB/s: at least about half a second.
                Assert.True(sw.Elapsed.TotalSeconds >= 0.4, sw.Elapsed.ToString());
            }
        }

        [Fact]
        public void Download_404IsNotFoundAndOtherMirrorIsTried()
        {
            using (var server = new TestHttpServer())
            using (var d = new TempDir())
            {
                // BackoffBase of zero removes the waits between retries. The 404 surfaces as a
                // DownloadException of kind NotFound, wrapped in AggregateException by Wait.
                var http = new HttpDownloader(new[] { server.Url }) { BackoffBase = TimeSpan.Zero };
                var e = Assert.Throws<AggregateException>(() => http.DownloadToFileAsync(m => m + "/none", d.File("x"), null, null, CancellationToken.None).Wait());
                Assert.Equal(DownloadErrorKind.NotFound, ((DownloadException)e.InnerException).Kind);
                server.Put("ok.txt", "ok");
                // With the first mirror down, FetchAsync moves on to the second, and that mirror
                // becomes PreferredMirror.
                var two = new HttpDownloader(new[] { "http://127.0.0.1:" + TestHttpServer.FreePort(), server.Url }) { BackoffBase = TimeSpan.Zero };
                var f = two.FetchAsync(m => m + "/ok.txt", CancellationToken.None, 1).Result;
                Assert.True(f.Ok);
                Assert.Equal(server.Url, two.PreferredMirror);
            }
        }

        [Fact]
        public void ChannelClient_VersionAndManifest()
        {
            using (var server = new TestHttpServer())
            using (var d = new TempDir())
            {
                // The BOM and CRLF around v42 are stripped. The version names the /v42 subfolder
                // holding the bzip2 file list, and a copy of version.txt is written into the given
                // folder.
                server.Put("live/CompressionGameData/version.txt", "\uFEFFv42\r\n");
                server.Put("live/v42/GameDataFileList.txt.bz2", Bzip2Util.Compress(System.Text.Encoding.UTF8.GetBytes("1\ndata\\a.pak:t:3:9\n")));
                var client = new ChannelClient(new HttpDownloader(new[] { server.Url }), new PatchChannel("live"));
                var res = client.GetVersionAsync(d.Path, CancellationToken.None).Result;
                Assert.Equal("v42", res.Version);
                Assert.Equal("/v42", res.SubPath);
                Assert.Equal("v42", File.ReadAllText(Path.Combine(d.Path, "version.txt")));
                var rows = client.GetManifestAsync(CancellationToken.None).Result;
                Assert.Equal("data\\a.pak", rows[0].Key);
                // No packed list is served, so the result is an empty list with PackedListPresent
                // false, not an exception.
                Assert.Empty(client.GetPackedListAsync(CancellationToken.None).Result);
                Assert.False(client.PackedListPresent);

                // When version.txt holds HTML instead of a version, the client falls back to the
                // /CompressionGameData subpath and flags it.
                server.Put("live/CompressionGameData/version.txt", "<html>");
                var fallback = client.GetVersionAsync(null, CancellationToken.None).Result;
                Assert.True(fallback.UsedFallbackSubPath);
                Assert.Equal("/CompressionGameData", fallback.SubPath);
            }
        }
    }
}
