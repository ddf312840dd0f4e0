/*
 * Wraps the server's login, session, logout and SAML-check endpoints in static async helpers. Each
 * helper builds one request object, awaits ExecuteAsync, hands a false result to
 * ThrowExceptionWithResponseContent, and otherwise returns the parsed response data.
 * LoginUserWithTokenAsync is the only helper that chains two calls: it fetches session info first
 * and then sends its sessionId with the one-time token. The auth and login-type calls return
 * LoginResponse or a bool, while logout and token registration return nothing.
 */
using log4net;
using System.Threading.Tasks;

namespace SpacesLib
{
    internal class AuthResource
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AuthResource));

        /// <summary>Login (authenticate) with email and password.</summary>
        internal static async Task<LoginResponse> LoginUserAsync(string email, string password, string requestToken)
        {
            POST_AuthLoginAPI api = new POST_AuthLoginAPI(email, password, requestToken);
            // A false result from ExecuteAsync goes to ThrowExceptionWithResponseContent;
            // otherwise ResponseData is returned.
            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        internal static async Task<LoginResponse> LoginUserWithTokenAsync(string userId, string token)
        {
            // The session lookup runs first because its sessionId is sent with the one-time token.
            // A failure here stops the method before the token login request is built.
            LoginResponse session = await GetOrGenerateSessionWithInfo();

            POST_AuthLoginWithOneTimeUseTokenAPI api = new POST_AuthLoginWithOneTimeUseTokenAPI(userId, token, session.sessionId);
            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        internal static async Task<LoginResponse> GetProviderAuthAsync(string providerName, string authCode, string redirectUrl, string inletType)
        {
            GET_AuthProviderAPI api = new GET_AuthProviderAPI(providerName, authCode, redirectUrl, inletType);
            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        internal static async Task<LoginResponse> GetProviderOAuthAsync(string providerName, string code, string redirectionUrl)
        {
            POST_OAuthLoginAPI api = new POST_OAuthLoginAPI(providerName, code, redirectionUrl);
            // Logs the full target URL, base plus resource, at debug level before the request is
            // sent.
            Logger.Debug("GetProviderOAuthAsync " + api.RestClientBaseUrl + api.RequestResource);
            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        /// <summary>
        /// Gets or Generates a client session.  If there is a session already in the session token header, we use it.
        /// </summary>
        internal static async Task<LoginResponse> GetOrGenerateSessionWithInfo()
        {
            // Takes no arguments, so whether an existing session is reused or a new one is made
            // depends only on the request class and the headers it sends.
            GET_SessionInfoAPI api = new GET_SessionInfoAPI();
            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();
            return api.ResponseData;
        }

        /// <summary>Logout from the server.</summary>
        internal static async Task LogoutUser()
        {
            POST_AuthLogoutAPI api = new POST_AuthLogoutAPI();
            if (!await api.ExecuteAsync().ConfigureAwait(false)) api.ThrowExceptionWithResponseContent();
        }

        /// <summary>
        /// Returns no result; the method only registers the token and user id with the server.
        /// </summary>
        internal static async Task GetAuthedUrlForUrlAsync(string token, string userId)
        {
            POST_AuthRegisterOneTimeUseTokenAPI api = new POST_AuthRegisterOneTimeUseTokenAPI(token, userId);
            if (!await api.ExecuteAsync().ConfigureAwait(false)) api.ThrowExceptionWithResponseContent();
        }

        /// <summary>Checks if the user has an email with domain that is configured for SAML login.</summary>
        internal static async Task<bool> IsEmailSaml(string email)
        {
            GET_AuthIsEmailSamlAPI api = new GET_AuthIsEmailSamlAPI(email);
            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            // The answer is the IsSaml flag parsed from the response, not a value computed here.
            return api.IsSaml;
        }

        /// <summary>
        /// Asks a different endpoint than IsEmailSaml: it fetches the login types for the email and
        /// inspects a key map.
        /// </summary>
        internal static async Task<bool> IsEmailValidSaml(string email)
        {
            GET_AuthLoginTypesAPI api = new GET_AuthLoginTypesAPI(email);
            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            var resp = api.LoginTypesResponse;
            // Returns true only when the map has a "userAuthType" key whose value equals "saml". A
            // missing key gives false.
            if (resp.ContainsKey("userAuthType") && resp["userAuthType"].Equals("saml"))
            {
                return true;
            }
            return false;
        }
    }
}
