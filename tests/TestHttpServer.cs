/*
 * Serves an in-memory map of paths to bytes over HttpListener on a loopback port, answers 404 for
 * anything else, and counts requests per path. Put and HitsOf normalise paths to a single leading
 * slash, and both maps ignore case. Serving runs on a background loop started by the constructor
 * and ends when Dispose stops the listener.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Launcher.Tests
{
    /// <summary>A static HTTP server on 127.0.0.1 for the tests: path → bytes, 404 otherwise; counts GETs.</summary>
    public sealed class TestHttpServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public TestHttpServer()
        {
            Port = FreePort();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            Task.Run(Loop);
        }

        public int Port { get; }
        public string Url => "http://127.0.0.1:" + Port;
        public ConcurrentDictionary<string, byte[]> Files { get; } = new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        public ConcurrentDictionary<string, int> Hits { get; } = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        public void Put(string path, string text) => Files["/" + path.TrimStart('/')] = System.Text.Encoding.UTF8.GetBytes(text);
        public void Put(string path, byte[] bytes) => Files["/" + path.TrimStart('/')] = bytes;
        public int HitsOf(string path) => Hits.TryGetValue("/" + path.TrimStart('/'), out int n) ? n : 0;

        public static int FreePort()
        {
            // Binding to port 0 lets the OS choose a free port, which is then released for
            // HttpListener to use.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        private async Task Loop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, and that ends the loop.
                try { ctx = await _listener.GetContextAsync(); } catch { return; }
                // The path is unescaped before lookup, so a request for a%20b matches a key stored
                // as a b. Every request is counted, including 404s.
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath);
                Hits.AddOrUpdate(path, 1, (_, n) => n + 1);
                try
                {
                    if (Files.TryGetValue(path, out byte[] body))
                    {
                        ctx.Response.ContentLength64 = body.Length;
                        await ctx.Response.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    else ctx.Response.StatusCode = 404;
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose()
        {
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
