/*
 * Base for every REST call. InitRestClients builds four static RestSharp clients on one base URL
 * and stamps the user agent, which SetUserAgent must have stored first. SetToken and ClearToken
 * add or remove the Authorization default header. A subclass builds its request in its constructor
 * and stores the response in ExecuteRequestAsync. Callers run ExecuteAsync, which repeats that
 * call until it gets a success or an accepted redirect or runs out of attempts, and then read the
 * typed data or call ThrowExceptionWithResponseContent.
 */
using log4net;
using RestSharp;
using System;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using SpacesLib.Proxy;
using SpacesLib.Utilities;

namespace SpacesLib
{
    public abstract class API
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(API));

        /// <summary>
        /// These bound the accepted range to 200 through 299 and name two codes outside it, 429 and
        /// 417, that IsResponseSuccess also accepts.
        /// </summary>
        private const int HTTP_SUCCESS = (int)HttpStatusCode.OK;
        private const int HTTP_CACHED = (int)HttpStatusCode.MultipleChoices;
        private const int HTTP_TOO_MANY_REQUEST = 429;
        private const int TWO_FACTOR_AUTH_REQUIRED = (int)HttpStatusCode.ExpectationFailed;
        
        /// <summary>
        /// Process-wide clients shared by every request object; they stay null until
        /// InitRestClients runs.
        /// </summary>
        internal static RestClientWithPacfileProxy ApiRestClient;
        internal static RestClientWithPacfileProxy ContentRestClient;
        internal static RestClientWithPacfileProxy PreviewRestClient;
        internal static RestClientWithPacfileProxy NoRedirectRestClient;
        internal static string UserAgent;

        internal const string AuthTokenHeaderName = "Authorization";
        internal static string SessionToken;

        protected RestRequest Request;

        protected bool ShouldSucceedOnRedirect; // Sometimes HttpStatusCode.Found is an error and sometimes it should succeed (watch out, this causes download to succeed with a useless redirect page)
        
        public abstract IRestResponse Response { get; }

        protected abstract Task ExecuteRequestAsync();

        public static void InitRestClients(string apiUrl)
        {
            Logger.DebugFormat("Initing Rest Clients to baseUrl:\"{0}\"", apiUrl);

            ApiRestClient = new RestClientWithPacfileProxy(apiUrl, ApplicationProxyConfiguration.Get());
            ContentRestClient = new RestClientWithPacfileProxy(apiUrl, ApplicationProxyConfiguration.Get());
            PreviewRestClient = new RestClientWithPacfileProxy(apiUrl, ApplicationProxyConfiguration.Get());
            NoRedirectRestClient = new RestClientWithPacfileProxy(apiUrl, ApplicationProxyConfiguration.Get());
            NoRedirectRestClient.FollowRedirects = false;

            // SetUserAgent must run before InitRestClients, or this assert fails and the clients
            // receive a null user agent.
            Trace.Assert(UserAgent != null, "UserAgent not set.");
            Logger.DebugFormat("UserAgent = {0}", UserAgent);
            ApiRestClient.UserAgent = UserAgent;
            ContentRestClient.UserAgent = UserAgent; 
            PreviewRestClient.UserAgent = UserAgent;
            NoRedirectRestClient.UserAgent = UserAgent;
        }

        public static void SetUserAgent(Version appVersion, string os, string appName)
        {
            UserAgent = $"Spaces/{appVersion} ({os}) {appName}";
        }

        public static void ClearToken()
        {
            Logger.Debug("Clearing Authorization Header...");
            SessionToken = string.Empty;
            ApiRestClient.RemoveDefaultParameter(AuthTokenHeaderName);
            ContentRestClient.RemoveDefaultParameter(AuthTokenHeaderName);
            PreviewRestClient.RemoveDefaultParameter(AuthTokenHeaderName);
        }

        public static void SetToken(string token)
        {
            // Clearing first means a repeated call replaces the header rather than adding a second
            // Authorization default, and a null or empty token leaves the clients with no header
            // at all.
            ClearToken();

            if (!string.IsNullOrEmpty(token))
            {
                Logger.Debug("Setting Authorization Header...");
                SessionToken = token;
                ApiRestClient.AddDefaultHeader(AuthTokenHeaderName, token);
                ContentRestClient.AddDefaultHeader(AuthTokenHeaderName, token);
                PreviewRestClient.AddDefaultHeader(AuthTokenHeaderName, token);
            }
        }

        /// <summary>
        /// The field initializer copies ApiRestClient when the request object is constructed, so
        /// objects made before InitRestClients hold null; the upload call overwrites it in its
        /// constructor.
        /// </summary>
        protected RestClient RestClient = ApiRestClient;

        public string RestClientBaseUrl
        {
            get { return RestClient.BaseUrl.ToString(); }
        }

        public string RequestResource
        {
            get { return Request.Resource; }
        }

        public async Task<bool> ExecuteAsync(int attempts = 3)
        {
            // The request is logged once, before the first attempt, while each attempt's response
            // is logged inside the loop.
            LoggingManager.RESTRequest(Request, RestClient);

            int attempt = 1;
            while (true)
            {
                try
                {
                    await ExecuteRequestAsync().ConfigureAwait(false);

                    LoggingManager.RESTResponse(Response);

                    // Because 429 and 417 count as success, such responses end the retries and
                    // return true; callers must check the status themselves.
                    if (IsResponseSuccess)
                    {
                        return true;
                    }

                    if (ShouldSucceedOnRedirect && IsResponseTemporaryRedirect)
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    // A thrown request counts as a failed attempt and falls through to the retry
                    // checks instead of propagating.
                    Logger.Error("Exception in API.ExecuteAsync().", exception);
                }

                if (attempts == 1)
                {
                    Logger.WarnFormat("{0} failed.", GetType().Name);
                    return false;
                }

                // Example with attempts = 3: attempts 1 and 2 log and retry at once with no delay,
                // and attempt 3 logs and returns false.
                if (attempt == attempts)
                {
                    Logger.WarnFormat("{0} failed attempt #{1}.", GetType().Name, attempt);
                    return false;
                }

                Logger.WarnFormat("{0} failed attempt #{1}.  Retrying...", GetType().Name, attempt);
                ++attempt;
            }
        }

        public bool IsResponseSuccess
        {
            get
            {
                if (Response == null)
                    return false;

                // Status 204 passes the range test, 302 and 0 fail it, and 429 or 417 pass through
                // the two extra equality tests.
                if ((Response.StatusCode >= (HttpStatusCode)HTTP_SUCCESS && (int)Response.StatusCode < HTTP_CACHED) || Response.StatusCode == (HttpStatusCode)HTTP_TOO_MANY_REQUEST || Response.StatusCode == (HttpStatusCode)TWO_FACTOR_AUTH_REQUIRED)
                    return true;

                return false;
            }
        }

        public bool IsResponseTemporaryRedirect
        {
            get { return Response != null && Response.StatusCode == HttpStatusCode.Found; }
        }

        public void ThrowExceptionWithResponseContent()
        {
            // The message joins the concrete subclass name with the raw response body.
            throw new Exception(string.Format("{0} failed with \"{1}\".", GetType().Name, Response.Content));
        }
    }
}
