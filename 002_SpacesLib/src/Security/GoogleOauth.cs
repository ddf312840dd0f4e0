/*
 * Signs the user in with Google in the system browser and returns the authorization code together
 * with the redirect URL it was sent to. Action picks a free loopback port, builds the redirect URL
 * from it and looks up the provider's sign-in URL. It starts an HttpListener on that URL before
 * opening the browser, waits for one request, takes the code or error from its query and answers
 * with a short HTML page. It then stops the listener and brings the application forward.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using log4net;

namespace SpacesLib.Security
{
    /// <summary>
    /// Google sign-in in the system browser. The provider's sign-in page sends the code back to a
    /// loopback listener, whose address is the redirect URL.
    /// </summary>
    public class GoogleOauth
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(GoogleOauth));

        private const string ProviderName = "google";

        public class GoogleOauthData
        {
            public string Code { get; set; }
            public string RedirectUrl { get; set; }
        }

        /// <summary>
        /// Opens the sign-in page and waits for its answer. Code stays empty unless a code came.
        /// </summary>
        public async Task<GoogleOauthData> Action(Action bringToForeground)
        {
            var data = new GoogleOauthData { Code = string.Empty, RedirectUrl = string.Format("http://{0}:{1}/", IPAddress.Loopback, GetFreePort()) };

            OAuthProvider provider = await OAuthProvider.GetOAuthProviderAsync(ProviderName);
            if (provider == null)
            {
                // This is thrown before the listener starts, so nothing is left to stop.
                throw new Exception("OAuth Provider info not available.");
            }

            var listener = new HttpListener();
            listener.Prefixes.Add(data.RedirectUrl);
            listener.Start();
            try
            {
                // Example: an AuthUrl that already has "?client_id=x" gets "&redirect_uri=…"
                // appended; one without a query gets "?redirect_uri=…".
                string authUrl = provider.AuthUrl.AbsoluteUri + (string.IsNullOrEmpty(provider.AuthUrl.Query) ? "?" : "&")
                    + "redirect_uri=" + Uri.EscapeDataString(data.RedirectUrl);
                Logger.DebugFormat("Opening Google sign-in at \"{0}\".", authUrl);
                Process.Start(authUrl);

                // Only the first request to the port is handled, and the call waits until one
                // arrives.
                HttpListenerContext context = await listener.GetContextAsync();
                string code = context.Request.QueryString["code"];
                string error = context.Request.QueryString["error"];

                string page;
                if (!string.IsNullOrEmpty(code))
                {
                    data.Code = code;
                    page = "Signed in. You can close this page and return to the application.";
                }
                else
                {
                    Logger.WarnFormat("Google sign-in returned no code (error \"{0}\").", error);
                    page = "Sign in did not complete. You can close this page and return to the application.";
                }

                byte[] buffer = Encoding.UTF8.GetBytes("<html><body>" + WebUtility.HtmlEncode(page) + "</body></html>");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = buffer.Length;
                await context.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                context.Response.OutputStream.Close();
            }
            finally
            {
                // This runs even if writing the page fails, which frees the port.
                listener.Stop();
            }

            bringToForeground?.Invoke();
            return data;
        }

        private static int GetFreePort()
        {
            // Port 0 lets the system choose a free port, which is released at once so that the
            // HttpListener can bind it.
            var tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            int port = ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            tcpListener.Stop();
            return port;
        }
    }
}
