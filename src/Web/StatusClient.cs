/*
 * Reports game server status without throwing. A configured status URL wins, and its JSON object
 * fills Login, Online, Zones and UpdatedAt. Otherwise a valid server string gets only a TCP
 * connect attempt, whose success becomes Login. GetAsync is the sole entry and turns caller
 * cancellation and any exception into ServerStatus.Unknown with a message. Both paths share
 * Timeout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Launcher.Core.Game;
using Launcher.Core.Net;

namespace Launcher.Core.Web
{
    /// <summary>
    /// Estado del servidor del juego: el JSON de urls.status si la config lo da (login, zones,
    /// online, updated); si no, una conexión TCP al servidor del juego (host,puerto). Nunca lanza:
    /// un fallo es un estado con Error.
    /// </summary>
    public static class StatusClient
    {
        public static readonly TimeSpan Timeout = NewsClient.Timeout;

        public static async Task<ServerStatus> GetAsync(string url, string server, CancellationToken ct)
        {
            try
            {
                // A non-blank URL is used even when a server is also given.
                if (!string.IsNullOrWhiteSpace(url)) return await FromUrlAsync(url.Trim(), ct).ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(server) && ConnectIni.IsValidServer(server, out _))
                    return await FromTcpAsync(server.Trim(), ct).ConfigureAwait(false);
                return ServerStatus.Unknown(null);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return ServerStatus.Unknown("cancelado");
            }
            catch (Exception ex)
            {
                return ServerStatus.Unknown(ex.Message);
            }
        }

        private static async Task<ServerStatus> FromUrlAsync(string url, CancellationToken ct)
        {
            Uri uri;
            // Only absolute http or https addresses are requested.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return ServerStatus.Unknown("urls.status inválida: " + url);
            string json;
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The linked source cancels on either the caller's token or the timeout, and the
                // catch below tells the two apart.
                cts.CancelAfter(Timeout);
                try
                {
                    using (HttpResponseMessage resp = await HttpDownloader.Client.GetAsync(uri, cts.Token).ConfigureAwait(false))
                    {
                        if (!resp.IsSuccessStatusCode) return ServerStatus.Unknown((int)resp.StatusCode + " " + uri.Host);
                        // Strips a leading byte order mark that decoding keeps as U+FEFF, so the
                        // deserializer starts at the JSON.
                        json = Encoding.UTF8.GetString(await resp.Content.ReadAsByteArrayAsync().ConfigureAwait(false)).TrimStart('\uFEFF');
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    return ServerStatus.Unknown("timeout (" + Timeout.TotalSeconds + " s) en " + uri.Host);
                }
            }
            // A JSON array or scalar fails the cast and returns Unknown. Malformed text throws,
            // and GetAsync catches it.
            var d = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (d == null) return ServerStatus.Unknown("status sin objeto JSON (" + uri.Host + ")");
            var s = new ServerStatus { Source = uri.Host };
            object v;
            if (d.TryGetValue("login", out v) && v is bool login) s.Login = login;
            // Only JSON numbers count. Booleans and strings are excluded so that true or "12" are
            // not converted.
            if (d.TryGetValue("online", out v) && v != null && !(v is bool) && !(v is string))
                s.Online = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            if (d.TryGetValue("zones", out v) && v is object[] zones)
            {
                var list = new List<bool>();
                // Non-boolean entries count as false, so [true, "x", false] gives true, false,
                // false.
                foreach (object z in zones) list.Add(z is bool b && b);
                s.Zones = list;
            }
            if (d.TryGetValue("updated", out v) && v != null) s.UpdatedAt = Convert.ToString(v, CultureInfo.InvariantCulture);
            return s;
        }

        private static async Task<ServerStatus> FromTcpAsync(string server, CancellationToken ct)
        {
            // Splits at the last comma, so host,7777 gives port 7777. This relies on GetAsync
            // having validated the string with IsValidServer.
            int comma = server.LastIndexOf(',');
            string host = server.Substring(0, comma);
            int port = int.Parse(server.Substring(comma + 1), CultureInfo.InvariantCulture);
            var s = new ServerStatus { Source = "tcp" };
            using (var client = new TcpClient())
            {
                Task connect = client.ConnectAsync(host, port);
                // Races the connect against the timeout. The delay watches the caller's token, so
                // cancellation ends the wait and the next line throws.
                Task done = await Task.WhenAny(connect, Task.Delay(Timeout, ct)).ConfigureAwait(false);
                ct.ThrowIfCancellationRequested();
                if (done != connect)
                {
                    s.Login = false;
                    s.Error = "timeout (" + Timeout.TotalSeconds + " s) conectando a " + server;
                }
                else if (connect.IsFaulted)
                {
                    s.Login = false;
                    // GetBaseException unwraps the task's AggregateException to the underlying
                    // socket error text.
                    s.Error = connect.Exception.GetBaseException().Message;
                }
                else
                {
                    // A completed connect is the whole test; nothing is sent or read.
                    s.Login = true;
                }
            }
            return s;
        }
    }
}
