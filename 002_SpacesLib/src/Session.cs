/*
 * Holds the signed-in session in the static CurrentSession and starts it by native login, two
 * OAuth variants, a one-time token, or by resuming a stored token. Setting SessionToken pushes the
 * token to API, setting CurrentSession to null clears it there, and setting User subscribes to
 * that user's notification channel, so building a session from a login response wires all three.
 * Each Begin method clears the current session first, so a failed attempt leaves no one signed in.
 * Static properties also keep subscription and config values. Instance methods wrap resource calls
 * for spaces, share summaries and contacts.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Web;

namespace SpacesLib
{
    public class Session
    {
        /// <summary>
        /// Entries from this class are logged under the User type's logger name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(User));


        /// <summary>
        /// Set by HandleLoginError when a native login error contains the limit text; reset only at
        /// the start of BeginNativeAsync.
        /// </summary>
        public static bool userBlocked = false;

        /// <summary>
        /// Set when a native login error reports that two-factor authentication is required; reset
        /// with userBlocked.
        /// </summary>
        public static bool twoFactorEnabled = false;
        /// <summary>
        /// Substring searched for in the login error message to detect a blocked user.
        /// </summary>
        private const string TOO_MANY_REQUEST = "exceed limit";

        private static Session currentSession;
        public static Session CurrentSession
        {
            get { return currentSession; }
            // Assigning a non-null session leaves the API token alone, because that session's own
            // SessionToken setter has already pushed it.
            private set
            {
                currentSession = value;
                if (currentSession == null) API.ClearToken();
            }
        }

        /// <summary>
        /// A session built from a bare token has no User until RetrieveInfoAsync succeeds, so this
        /// stays false until then.
        /// </summary>
        public static bool IsUserLoggedIn{
            get { return CurrentSession != null && CurrentSession.User != null; }
        }

        private string sessionToken;
        public string SessionToken
        {
            get { return sessionToken; }
            // Every assignment, including the one in each constructor, replaces the token used by
            // API, even for a session that never becomes current.
            set
            {
                sessionToken = value;
                API.SetToken(sessionToken);
            }
        }

        private User user;
        public User User {
            get { return user; }
            // Subscribing reads user.Id, so assigning null throws NullReferenceException here.
            private set
            {
                user = value;
                Notifications.SubscribeToUserChannel(user.Id);
            }
        }


        /// <summary>
        /// Only the token is set; User, Entitlements, Quotas, Policies and Organization stay null
        /// until RetrieveInfoAsync fills them.
        /// </summary>
        public Session(string sessionToken)
        {
            SessionToken = sessionToken;
        }

        /// <summary>
        /// The token is set first so API carries it; a response with a null user throws in the User
        /// setter, which the Begin methods catch and turn into false.
        /// </summary>
        internal Session(LoginResponse loginResponse)
        {
            SessionToken = loginResponse.sessionId;
            this.User = loginResponse.user;
            this.Entitlements = loginResponse.entitlements;
            this.Quotas = loginResponse.quotas;
            this.Policies = loginResponse.policies;
            this.Organization = loginResponse.organization;
        }

        public Entitlements Entitlements { get; set; }
        public Quotas Quotas { get; set; }
        public Policies Policies { get; set; }
        public Organization Organization { get; set; }

        /// <summary>
        /// Set only by RetrieveInfoAsync when an organization is present; nothing here resets it,
        /// including EndAsync.
        /// </summary>
        public static string organization_id { get; set; }

        /// <summary>
        /// Returns true with CurrentSession set, or false with it null; the static flags tell the
        /// caller why a refused login failed.
        /// </summary>
        public static async Task<bool> BeginNativeAsync(string email, string password, string requestToken)
        {
            Logger.Debug("Beginning Native Session...");
            CurrentSession = null;

            try
            {

                Session.userBlocked = false;
                Session.twoFactorEnabled = false;

                LoginResponse response = await AuthResource.LoginUserAsync(email, password, requestToken);
                // A null or empty error message counts as success.
                if (string.IsNullOrEmpty(response.errorMessage))
                {
                    CurrentSession = new Session(response);
                    Logger.Info("Native Session begun for: " + CurrentSession.User?.ToString());
                    return true;
                }
                HandleLoginError(response.errorMessage);
                return false;
                
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to authenticate \"{0}\".", email);
                Logger.Error(msg, e);
                return false;
            }
        }

        /// <summary>
        /// Both checks run and are case-sensitive, so one message can set both flags.
        /// </summary>
        private static void HandleLoginError(string errorMessage)
        {
            if (errorMessage.Contains(TOO_MANY_REQUEST)) userBlocked = true;
            if (errorMessage.Contains("TWO_FACTOR_AUTH_REQUIRED")) twoFactorEnabled = true;
        }

        /// <summary>
        /// Unlike BeginNativeAsync, it reads no error message: any response that does not throw
        /// becomes the session, and the static flags keep whatever values they had.
        /// </summary>
        public static async Task<bool> BeginOAuthAsync(string providerName, string authCode, Uri redirectUrl, string inletType)
        {
            Logger.Debug("Beginning OAuth Session...");
            CurrentSession = null;

            try
            {
                // A null redirect URI is sent as an empty string; otherwise its AbsoluteUri is
                // sent.
                LoginResponse response = await AuthResource.GetProviderAuthAsync(providerName, authCode, redirectUrl == null ? string.Empty : redirectUrl.AbsoluteUri, inletType);
                CurrentSession = new Session(response);

                Logger.Info("OAuth Session begun for: " + CurrentSession.User?.ToString());
                return true;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to authenticate with \"{0}\".", providerName);
                Logger.Error(msg, e);
                return false;
            }     
        }

        /// <summary>
        /// Same flow as BeginOAuthAsync, but the redirect URL is a plain string passed through
        /// unchanged, and a different AuthResource call is used.
        /// </summary>
        public static async Task<bool> BeginOAuthAsyncEx(string providerName, string code, string redirectionUrl)
        {
            Logger.Debug("Beginning OAuth Session...");
            CurrentSession = null;

            try
            {
                LoginResponse response = await AuthResource.GetProviderOAuthAsync(providerName, code, redirectionUrl);
                CurrentSession = new Session(response);

                Logger.Info("OAuth Session begun for: " + CurrentSession.User?.ToString());
                return true;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to authenticate with \"{0}\".", providerName);
                Logger.Error(msg, e);
                return false;
            }
        }

        /// <summary>
        /// The failure message calls the user a SAML user; the flow is the same as the OAuth
        /// methods.
        /// </summary>
        public static async Task<bool> BeginOneTimeUseTokenAsync(string userId, string token)
        {
            Logger.Debug("Beginning One-Time-Use-Token Session...");
            CurrentSession = null;

            try
            {
                LoginResponse response = await AuthResource.LoginUserWithTokenAsync(userId, token);
                CurrentSession = new Session(response);
                Logger.Info("One-Time-Use-Token Session begun for: " + CurrentSession.User?.ToString());
                return true;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to authenticate SAML user \"{0}\".", userId);
                Logger.Error(msg, e);
                return false;
            }
        }

        /// <summary>
        /// The session becomes current before validation so the API carries its token; if
        /// validation fails or throws it is cleared again, which also clears the token.
        /// </summary>
        public static async Task<bool> ResumeAsync(string sessionToken)
        {
            Logger.DebugFormat("Resuming Session {0}...", sessionToken);

            CurrentSession = new Session(sessionToken);

            // Unlike the Begin methods, an exception is not turned into false; it reaches the
            // caller after the session is cleared.
            try
            {
                if (!await CurrentSession.RetrieveInfoAsync())
                {
                    Logger.Warn("Failed to Resume Session.");
                    CurrentSession = null;
                    return false;
                }
            }
            catch
            {
                CurrentSession = null;
                throw;
            }

            Logger.InfoFormat("Session resumed for User [{0}].", CurrentSession.User);

            return true;
        }

        /// <summary>
        /// Nothing from this instance is passed to the resource call. Success is judged only by a
        /// user being present in the response, and on success all fields are overwritten.
        /// </summary>
        public async Task<bool> RetrieveInfoAsync()
        {
            Logger.DebugFormat("Getting Session Info...");

            LoginResponse response = await AuthResource.GetOrGenerateSessionWithInfo();
            // On failure the existing User and other fields are left as they were.
            if (response.user == null)
            {
                Logger.Warn("Session Info failed.");
                return false;
            }

            // Assigning User subscribes to the user's channel again each time, even for the same
            // user.
            this.User = response.user;
            this.Entitlements = response.entitlements;
            this.Quotas = response.quotas;
            this.Policies = response.policies;
            this.Organization = response.organization;

            if (this.Organization != null)
                organization_id = this.Organization.Id;

            return true;
        }

        public static async Task RetrieveSubscriptionAsync()
        {
            Logger.Debug("Retrieving Subscription...");

            try
            {
                SubscriptionResponse response = await SubscriptionResource.GetSubscriptionAsync();
                // Plan is assigned before the subscription is read, so if response.subscription is
                // null, Plan already holds the new value when the exception is wrapped and thrown.
                Plan = response.plan;
                GoodStanding = response.subscription.goodStanding;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to retrieve Subscription.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Each value is assigned in order; if a section of the response is missing, the values set
        /// before it keep their new contents and the rest keep their old ones.
        /// </summary>
        public static async Task RetrieveConfigAsync()
        {
            Logger.Debug("Retrieving Config...");

            try
            {
                InfoConfigResponse response = await InfoConfigResource.GetConfigAsync();
                Session.WebUrl = response.baseUrl.web;
                Session.IsCastleEnabled = response.castle.enabled;
                Session.recommended = response.clientVersion.recommended;
                Session.minimum = response.clientVersion.minimum;
                Session.url = response.clientVersion.url;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to retrieve Config.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }


        public static Plan Plan { get; private set; }
        public static bool GoodStanding { get; private set; }
        public static string WebUrl { get; private set; }
        public static string recommended { get; private set; }
        public static string minimum { get; private set; }
        public static string url { get; private set; }
        public static bool IsCastleEnabled { get; private set; }

        /// <summary>
        /// Acts on the static CurrentSession, not on this instance. If logout throws, the session
        /// stays current and subscribed, and false is returned.
        /// </summary>
        public async Task<bool> EndAsync()
        {
            Logger.Debug("Ending Session...");

            try
            {
                await AuthResource.LogoutUser().ConfigureAwait(false);

                Logger.Info("Session ended.");

                // Unsubscribing happens only after logout succeeds and before the session is
                // cleared, while the user id is still reachable.
                if (CurrentSession != null && CurrentSession.User != null)
                {
                    Notifications.UnsubscribeFromUserChannel(CurrentSession.User.Id);
                }

                CurrentSession = null;

                return true;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to End Session.");
                Logger.Error(msg, e);
                return false;
            }
        }

        public async Task<string> GetAuthedUrlForUrlAsync(string url)
        {
            try
            {
                var uri = new Uri(url);
                // Scheme, host and port are kept; the query and fragment of the URL are dropped.
                var baseUrl = string.Format("{0}://{1}", uri.Scheme, uri.Authority);
                return await GetAuthedUrlForUrlAsync(baseUrl, uri.AbsolutePath);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Authed URL.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// A fresh random GUID is registered for this user through AuthResource before the URL is
        /// built, so the link only carries a token the server already has. Example: endpoint
        /// "/space/abc" is encoded as "%2fspace%2fabc" and the result is baseUrl +
        /// "/secure-forward/&lt;user id&gt;/&lt;guid&gt;?redirectUrl=%2fspace%2fabc". A session
        /// with no User throws, and that exception is wrapped.
        /// </summary>
        public async Task<string> GetAuthedUrlForUrlAsync(string baseUrl, string endpoint)
        {
            var token = Guid.NewGuid().ToString();

            try
            {
                await AuthResource.GetAuthedUrlForUrlAsync(token, this.User.Id);

                var redirectUrl = HttpUtility.UrlEncode(endpoint);

                return baseUrl + "/secure-forward/" + this.User.Id + "/" + token + "?redirectUrl=" + redirectUrl;
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Authed URL.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        #region Spaces Specific

        /// <summary>
        /// Each method in this region logs, delegates to a resource, and rethrows any failure as a
        /// new Exception with a short message, keeping the original as InnerException.
        /// </summary>
        public async Task<List<Space>> GetAllSpacesAsync()
        {
            try
            {
                Logger.Debug("Getting all Spaces...");

                return await SpaceResource.GetSpacesAsync();
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Spaces.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// The default limit of 0 is passed through unchanged; what it means is left to the
        /// resource.
        /// </summary>
        public async Task<List<Space>> GetUserSpacesAsync(SpacesType spacesType, int limit = 0)
        {
            try
            {
                Logger.Debug("Getting all User Spaces...");

                return await UserSpacesResource.GetSpacesAsync(spacesType, limit);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Spaces.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// isSendSpace only adds "SEND " to the log text and is passed on to the resource.
        /// </summary>
        public async Task<Space> GetSpaceAsync(string spaceId, bool isSendSpace = false)
        {
            try
            {
                Logger.DebugFormat("Getting {1}Space {0}...", spaceId, isSendSpace ? "SEND " : string.Empty);

                return await SpaceResource.GetSpaceByIdAsync(spaceId, isSendSpace);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Space \"{0}\".", spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task<Space> CreateSpaceAsync(Space space)
        {
            try
            {
                Logger.DebugFormat("Creating Space \"{0}\"...", space.Name);

                return await SpaceResource.PostSpaceAsync(space);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to create Space \"{0}\".", space.Name);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task<Space> DuplicateSpaceAsync(string spaceId)
        {
            try
            {
                Logger.DebugFormat("Duplicating Space {0}...", spaceId);
                return await SpaceResource.DuplicateSpaceAsync(spaceId);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to duplicate Space {0}.", spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// Returns the resource's answer on whether the space needs an access code before it can be
        /// opened.
        /// </summary>
        public async Task<bool> NeedAccessCode(string spaceId, bool isSendSpace = false)
        {
            try
            {
                Logger.DebugFormat("Getting {1}Space {0} to check Access Code requirement...", spaceId, isSendSpace ? "SEND " : string.Empty);

                return await SpaceResource.GetSpaceByIdForNeedAccessCodeAsync(spaceId, isSendSpace);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get Space \"{0}\".", spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task AccessCode(string spaceId, string accessCode)
        {
            try
            {
                Logger.DebugFormat("Applying Access Code to Space {0}...", spaceId);

                await SpaceResource.AccessCode(spaceId, accessCode);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to apply Access Code to Space {0}.", spaceId);
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// An empty string is passed as the summary argument.
        /// </summary>
        public async Task<ShareResponse> GetShareSummary()
        {
            try
            {
                Logger.DebugFormat("Getting share summary...");

                return await InsightsResource.GetShareSummaryAsync("");
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get share summary.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task<List<ShareResponse.Share>> GetShareSummarySent(int limit, int offset)
        {
            // Sent and received summaries use the same two type filters.
            string[] types = { "FORM_SEND", "UPLINK" }; 
            try
            {
                Logger.DebugFormat("Getting share summary sent...");

                return await InsightsResource.GetShareSummarySentAsync(limit, offset, types);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get share summary sent.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        public async Task<List<ShareResponse.Share>> GetShareSummaryReceived(int limit, int offset)
        {
            string[] types = { "FORM_SEND", "UPLINK" };
            try
            {
                Logger.DebugFormat("Getting share summary received...");

                return await InsightsResource.GetShareSummaryReceivedAsync(limit, offset, types);
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to get share summary received.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        #endregion

        #region Contacts

        /// <summary>
        /// Null before the first fetch, while a fetch is running, and after a failed one.
        /// </summary>
        public List<Contact> Contacts { get; private set; }

        public async Task RetrieveContactsAsync()
        {
            try
            {
                // Cleared before the request so a failed fetch leaves null rather than a stale
                // list.
                Contacts = null;

                Logger.DebugFormat("Retrieving contacts...");

                Contacts = await ContactResource.GetContactsAsync();
            }
            catch (Exception e)
            {
                var msg = string.Format("Failed to retrieve contacts.");
                Logger.Error(msg, e);
                throw new Exception(msg, e);
            }
        }

        /// <summary>
        /// With no contacts loaded the result is an empty list. A blank query returns the stored
        /// list itself, not a copy. Otherwise the query is trimmed and matched case-insensitively
        /// against the start of each email: "  Jo " matches "john@x" and "JOAN@y" but not "ajo@z".
        /// </summary>
        public List<Contact> FindMatchingContacts(string s)
        {
            var list = new List<Contact>();
            if (Contacts != null)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    return Contacts;
                }
                s = s.Trim();
                foreach (var contact in Contacts)
                {
                    if (contact.Email.StartsWith(s, true, null))
                    {
                        list.Add(contact);
                    }
                }
            }

            return list;
        }

        #endregion

        public static bool goodStanding { get; private set; }
    }
}
