using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SpacesLib;
using Xunit;

namespace Express.Tests
{
    /// <summary>
    /// Joins SpacesLib to the stand-in server as Express's App does, and makes through the
    /// server's own API what a test can't make through SpacesLib under Mono (spaces and sends).
    /// </summary>
    internal static class TestServer
    {
        public const string Url = "http://localhost:8080";
        public const string Password = "Passw0rd!";

        /// <summary>
        /// Environments.Init("LOCAL"), InitBaseUrlsAsync and RetrieveConfigAsync, as App starts.
        /// </summary>
        public static async Task StartAsync()
        {
            API.SetUserAgent(Assembly.GetExecutingAssembly().GetName().Version, Environment.OSVersion.VersionString, "Express");
            Environments.Init("LOCAL");
            await Environments.InitBaseUrlsAsync();
            await Session.RetrieveConfigAsync();
        }

        /// <summary>
        /// Starts the client and signs in with a password, as LoginWindow does with the
        /// anti-abuse check off.
        /// </summary>
        public static async Task SignInAsync(string email, string password = Password)
        {
            await StartAsync();
            if (!await Session.BeginNativeAsync(email, password, "default"))
            {
                throw new Exception("Sign-in of " + email + " failed.");
            }
        }

        /// <summary>
        /// Signs out, if signed in, and clears what a sign-in leaves in SpacesLib's static state.
        /// </summary>
        public static async Task SignOutAsync()
        {
            if (Session.CurrentSession != null)
            {
                await Session.CurrentSession.EndAsync();
            }
            Session.userBlocked = Session.twoFactorEnabled = false;
            Session.organization_id = null;
        }

        /// <summary>
        /// Opens a web page as a browser does, fills one field of its form, keeps the form's
        /// hidden fields, posts it without following the answer and returns where it redirects.
        /// </summary>
        public static Uri SubmitForm(string pageUrl, string field, string value)
        {
            Uri pageUri;
            string html;
            using (var page = WebRequest.Create(pageUrl).GetResponse())
            using (var reader = new StreamReader(page.GetResponseStream()))
            {
                pageUri = page.ResponseUri;
                html = reader.ReadToEnd();
            }

            var fields = new Dictionary<string, string>();
            foreach (Match input in Regex.Matches(html, "<input[^>]*type=\"hidden\"[^>]*>"))
            {
                fields[Attribute(input.Value, "name")] = Attribute(input.Value, "value");
            }
            fields[field] = value;

            string action = Attribute(Regex.Match(html, "<form[^>]*>").Value, "action");
            var post = (HttpWebRequest)WebRequest.Create(string.IsNullOrEmpty(action) ? pageUri : new Uri(pageUri, action));
            post.Method = "POST";
            post.AllowAutoRedirect = false;
            post.ContentType = "application/x-www-form-urlencoded";
            byte[] body = Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => f.Key + "=" + WebUtility.UrlEncode(f.Value))));
            using (var stream = post.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (var answer = (HttpWebResponse)post.GetResponse())
            {
                Assert.Equal(HttpStatusCode.Found, answer.StatusCode);
                return new Uri(pageUri, answer.Headers[HttpResponseHeader.Location]);
            }
        }

        /// <summary>
        /// Opens a page as a browser does, keeping its cookies and following its redirects, and
        /// returns its status, where it ended and its HTML.
        /// </summary>
        public static (HttpStatusCode Status, Uri At, string Html) Browse(string url, CookieContainer cookies)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = cookies;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException e) when (e.Response != null)
            {
                response = (HttpWebResponse)e.Response;
            }
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return (response.StatusCode, response.ResponseUri, reader.ReadToEnd());
            }
        }

        private static string Attribute(string tag, string name)
        {
            Match match = Regex.Match(tag, "\\b" + name + "=\"([^\"]*)\"");
            return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : null;
        }

        /// <summary>
        /// Calls the server's API with the current session and returns the answer's JSON.
        /// </summary>
        public static JToken Call(string method, string resource, object body = null, string sessionToken = null)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = sessionToken ?? Session.CurrentSession.SessionToken;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Encoding = Encoding.UTF8;
                string answer = method == "GET" ? client.DownloadString(Url + "/api" + resource)
                    : client.UploadString(Url + "/api" + resource, method, body == null ? "" : JToken.FromObject(body).ToString());
                return string.IsNullOrEmpty(answer) ? null : JToken.Parse(answer);
            }
        }

        /// <summary>
        /// The bytes that the server holds of a file's version.
        /// </summary>
        public static byte[] Download(SpaceFile spaceFile)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.Authorization] = Session.CurrentSession.SessionToken;
                return client.DownloadData(string.Format("{0}/api/v1/download/{1}/{2}/{3}", Url, spaceFile.SpaceId, spaceFile.FileId, spaceFile.VersionId));
            }
        }

        /// <summary>
        /// Creates a SEND space as SendBatch does, and returns its id.
        /// </summary>
        public static string CreateSpace(string name, string sessionToken = null)
        {
            return (string)Call("POST", "/v1/spaces", new { name, status = "SEND" }, sessionToken)["id"];
        }
    }

    /// <summary>
    /// An HTTP proxy on a loopback port that answers the first upload request it gets with a
    /// gateway error page, as a proxy does while the server is out of its reach for a moment,
    /// and passes every other connection on to the stand-in server.
    /// </summary>
    internal sealed class RefusingProxy : IDisposable
    {
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private int refused;

        public RefusingProxy()
        {
            listener.Start();
            Task.Run(AcceptAsync);
        }

        public string Url => "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;

        public int Refused => refused;

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                var head = new List<byte>();
                while (head.Count < 4 || Encoding.ASCII.GetString(head.ToArray(), head.Count - 4, 4) != "\r\n\r\n")
                {
                    int b = stream.ReadByte();
                    if (b < 0) return;
                    head.Add((byte)b);
                }
                if (Encoding.ASCII.GetString(head.ToArray()).Contains("/upload/") && Interlocked.CompareExchange(ref refused, 1, 0) == 0)
                {
                    const string page = "<html><body><h1>502 Bad Gateway</h1></body></html>";
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Type: text/html\r\nContent-Length: " + page.Length + "\r\nConnection: close\r\n\r\n" + page);
                    await stream.WriteAsync(answer, 0, answer.Length);
                    return;
                }
                using (var server = new TcpClient("localhost", 8080))
                {
                    NetworkStream upstream = server.GetStream();
                    await upstream.WriteAsync(head.ToArray(), 0, head.Count);
                    await Task.WhenAny(stream.CopyToAsync(upstream), upstream.CopyToAsync(stream));
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Base of the tests that use the server: each one ends signed out.
    /// </summary>
    public abstract class ServerTest : IAsyncLifetime
    {
        public const string Alice = "alice@melbelix.test";
        public const string Bob = "bob@melbelix.test";
        public const string Carol = "carol@corp.test";

        public Task InitializeAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task DisposeAsync()
        {
            return TestServer.SignOutAsync();
        }
    }
}
