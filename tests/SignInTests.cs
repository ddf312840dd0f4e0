/*
 * Checks how SpacesLib starts against the test server and signs users in: base URLs and config at
 * start-up, proxy use, password sign-in and its refusals, blocking after repeated failures,
 * resuming a token after sign-out, one-time browse links, and corporate and OAuth sign-in.
 * TestServer.SubmitForm and Browse play the browser's part by posting forms and reading pages.
 * Most tests start or sign in through TestServer, and ServerTest signs out after each one.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SpacesLib;
using SpacesLib.Proxy;
using SpacesLib.Utilities;
using Xunit;

namespace Express.Tests
{
    public class SignInTests : ServerTest
    {
        [Fact]
        public async Task StartUpTakesBaseUrlsAndConfigFromTheServer()
        {
            await TestServer.StartAsync();

            // WebUrl may end with a slash, so the slash is trimmed before comparing it with the
            // server URL. The preview base is the /api path under the server URL.
            Assert.Equal(TestServer.Url, Environments.WebUrl.TrimEnd('/'));
            Assert.Equal(TestServer.Url + "/api", Environments.PreviewBaseUrl);
            Assert.False(Session.IsCastleEnabled);
            var updates = new CheckForUpdates();
            // showForce false and showRecommended true are the update flags expected from this
            // server's start-up data.
            Assert.False(updates.showForce);
            Assert.True(updates.showRecommended);
        }

        [Fact]
        public async Task RestClientsGoThroughTheConfiguredProxy()
        {
            // A loopback port that was free a moment ago, where nothing listens.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping the listener frees the port, so nothing answers there and a request through
            // this proxy cannot connect.
            listener.Stop();
            ApplicationProxyConfiguration.SetConfiguration(new ProxyConfiguration { Proxy = "http://127.0.0.1:" + port });
            try
            {
                // Init builds clients with the proxy just set, so InitBaseUrlsAsync must throw
                // when it cannot reach the proxy.
                Environments.Init("LOCAL");

                await Assert.ThrowsAsync<Exception>(Environments.InitBaseUrlsAsync);
            }
            finally
            {
                ApplicationProxyConfiguration.SetConfiguration(null);
                // Clearing the proxy is not enough on its own. StartAsync runs Init again, so
                // later tests get clients that go direct.
                await TestServer.StartAsync();
            }
        }

        [Fact]
        public async Task PasswordSignInLoadsTheAccount()
        {
            await TestServer.SignInAsync(Alice);

            Session session = Session.CurrentSession;
            Assert.Equal("u-alice", session.User.Id);
            Assert.True(session.Entitlements.VersionsEnabled);
            // 104857600 is 100 * 1024 * 1024 bytes, the send upload quota expected for this
            // account.
            Assert.Equal(104857600, session.Quotas.SendUploadBytes);
            Assert.True(session.Policies.SendVerifyRecepient);
            Assert.Equal("org-acme", session.Organization.Id);
        }

        /// <summary>
        /// A wrong password is refused with no second factor involved. The second account's right
        /// password is refused because it needs a second factor, which twoFactorEnabled reports.
        /// </summary>
        [Theory]
        [InlineData(Alice, "wrong", false)]
        [InlineData("dave@melbelix.test", TestServer.Password, true)]
        public async Task RefusedSignInSaysWhy(string email, string password, bool twoFactor)
        {
            await TestServer.StartAsync();

            Assert.False(await Session.BeginNativeAsync(email, password, "default"));

            Assert.False(Session.IsUserLoggedIn);
            // Neither kind of refusal marks the account as blocked.
            Assert.False(Session.userBlocked);
            Assert.Equal(twoFactor, Session.twoFactorEnabled);
        }

        /// <summary>
        /// SpacesLib tries each refused sign-in three times; two mistakes still let the right
        /// password in, while five in a row block the account.
        /// </summary>
        [Fact]
        public async Task RepeatedFailuresBlockTheUser()
        {
            await TestServer.StartAsync();
            Assert.False(await Session.BeginNativeAsync("frank@melbelix.test", "Passw0rd", "default"));
            Assert.False(await Session.BeginNativeAsync("frank@melbelix.test", "passw0rd!", "default"));
            // Two mistakes before the right password do not block the account, so the third call
            // signs in.
            Assert.True(await Session.BeginNativeAsync("frank@melbelix.test", TestServer.Password, "default"));
            // SignOutAsync also resets userBlocked and twoFactorEnabled, so the flags checked
            // later come only from the failures below.
            await TestServer.SignOutAsync();

            for (int i = 0; i < 5; i++)
            {
                // The results of the five wrong passwords are not checked, only the block they
                // lead to.
                await Session.BeginNativeAsync("frank@melbelix.test", "wrong", "default");
            }

            // Once the account is blocked, even the right password is refused, and userBlocked
            // says why.
            Assert.False(await Session.BeginNativeAsync("frank@melbelix.test", TestServer.Password, "default"));
            Assert.True(Session.userBlocked);
        }

        [Fact]
        public async Task SignedOutTokenNoLongerResumes()
        {
            await TestServer.SignInAsync(Bob);
            string token = Session.CurrentSession.SessionToken;

            // Resuming with the current token succeeds and loads the same user.
            Assert.True(await Session.ResumeAsync(token));
            Assert.Equal("u-bob", Session.CurrentSession.User.Id);
            Assert.True(await Session.CurrentSession.EndAsync());

            // After EndAsync the server no longer accepts the token, and the failed resume leaves
            // no current session.
            Assert.False(await Session.ResumeAsync(token));
            Assert.Null(Session.CurrentSession);
        }

        /// <summary>
        /// The link that Space.BrowseAsync opens in the browser, made as it makes it.
        /// </summary>
        [Fact]
        public async Task BrowseLinkShowsTheOwnerTheSpaceOnce()
        {
            await TestServer.SignInAsync(Alice);
            // The space's id is used for the upload, and its url value forms the /space/ path that
            // the link leads to.
            JToken space = TestServer.Call("POST", "/v1/spaces", new { name = "Browsed", status = "SEND" });
            string path = Path.Combine(Path.GetTempPath(), "browsed-" + Guid.NewGuid() + ".txt");
            File.WriteAllText(path, "shown");
            try
            {
                await new UploadFile(path).UploadToSpaceAsync((string)space["id"]);
            }
            finally
            {
                File.Delete(path);
            }
            // The link is built from the web URL and the space path and is signed for the current
            // user.
            string link = await Session.CurrentSession.GetAuthedUrlForUrlAsync(Environments.WebUrl, "/space/" + (string)space["url"]);

            // The new CookieContainer starts empty and keeps cookies across the link's redirects,
            // so only the link's token can open the page.
            var (status, at, html) = TestServer.Browse(link, new CookieContainer());
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("/space/" + (string)space["url"], at.AbsolutePath);
            Assert.Contains("<h1>Browsed</h1>", html);
            Assert.Contains(Path.GetFileName(path), html);

            var again = TestServer.Browse(link, new CookieContainer());
            // A second opening with fresh cookies is answered 404, because the token has been
            // used.
            Assert.Equal(HttpStatusCode.NotFound, again.Status);
            Assert.Contains("unknown or used", again.Html);
        }

        /// <summary>
        /// The corporate page, opened as AuthenticationHelper.EnterpriseLogin opens it, ends at
        /// /secure-forward/{userId}/{token}, read as SamlLoginWindow reads it.
        /// </summary>
        [Fact]
        public async Task CorporateTokenSignsInOnce()
        {
            await TestServer.StartAsync();
            Assert.True(await User.GetIsEmailValidSaml(Carol));
            // GetIsEmailValidSaml tells corporate sign-in emails apart: true for Carol and false
            // for Alice.
            Assert.False(await User.GetIsEmailValidSaml(Alice));
            Uri samlUri = await User.GetSamlUri(Carol);
            // GetLeftPart(UriPartial.Path) drops the query, so only the page address is compared.
            Assert.Equal(TestServer.Url + "/corp-login", samlUri.GetLeftPart(UriPartial.Path));

            // The logout-redirect page leads on to /corp-login. Its form takes the email and
            // answers with a redirect to the secure-forward path.
            Uri forward = TestServer.SubmitForm(Environments.WebUrl + "/logout-redirect?redirectUrl=%2fcorp-login", "email", Carol);
            Assert.StartsWith("/secure-forward/", forward.AbsolutePath);
            // Substring(16) skips "/secure-forward/", which is 16 characters long. Splitting into
            // at most 2 parts keeps any later slash inside the token.
            string[] parts = forward.AbsolutePath.Substring(16).Split(new[] { '/' }, 2);
            var login = new SamlLogin(new SamlLoginData { UserId = parts[0], Token = parts[1] }, null);

            await login.Login();
            Assert.True(login.IsLoggedIn);
            Assert.Equal(Carol, Session.CurrentSession.User.Email);

            // Using the same token a second time fails, so it signs in only once.
            await login.Login();
            Assert.False(login.IsLoggedIn);
        }

        [Fact]
        public async Task CorporateAuthCodeSignsIn()
        {
            await TestServer.StartAsync();
            // The authorize form redirects back to redirect_uri with a code in the query.
            // SamlLogin then takes that code as AuthCode instead of a user id and token.
            Uri back = TestServer.SubmitForm(TestServer.Url + "/oauth/melbelix/authorize?redirect_uri=" + Uri.EscapeDataString(TestServer.Url + "/oauth/melbelix"), "email", Carol);
            Assert.Equal("/oauth/melbelix", back.AbsolutePath);
            var login = new SamlLogin(new SamlLoginData { AuthCode = QueryValue(back, "code") }, null);

            await login.Login();

            Assert.True(login.IsLoggedIn);
            Assert.Equal(Carol, Session.CurrentSession.User.Email);
        }

        /// <summary>
        /// GoogleOauth's round trip without the system browser: the sign-in page sends its code
        /// to the loopback address that GoogleOauth listens on.
        /// </summary>
        [Fact]
        public async Task GoogleCodeSignsInOnce()
        {
            await TestServer.StartAsync();
            OAuthProvider google = await OAuthProvider.GetOAuthProviderAsync("google");
            // Nothing needs to listen on this loopback port, because SubmitForm does not follow
            // the redirect and only reads its address.
            string redirectUrl = "http://127.0.0.1:49999/";
            Uri back = TestServer.SubmitForm(google.AuthUrl.AbsoluteUri + "?redirect_uri=" + Uri.EscapeDataString(redirectUrl), "email", "erin@mail.test");
            Assert.StartsWith(redirectUrl, back.AbsoluteUri);
            string code = QueryValue(back, "code");

            // The code is exchanged together with the same redirect URL that it was issued for.
            Assert.True(await Session.BeginOAuthAsyncEx(google.Name, code, redirectUrl));
            Assert.Equal("u-erin", Session.CurrentSession.User.Id);

            // A code that has been used once and an unknown code are both refused.
            Assert.False(await Session.BeginOAuthAsyncEx(google.Name, code, redirectUrl));
            Assert.False(await Session.BeginOAuthAsyncEx(google.Name, "unknown", redirectUrl));
        }

        private static string QueryValue(Uri uri, string name)
        {
            // Takes the value after "name=" that follows ? or &, up to the next &, and unescapes
            // it. With no match, Groups[1].Value is empty, so the result is an empty string.
            return Uri.UnescapeDataString(Regex.Match(uri.Query, "[?&]" + name + "=([^&]*)").Groups[1].Value);
        }
    }
}
