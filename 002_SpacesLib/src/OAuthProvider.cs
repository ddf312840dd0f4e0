/*
 * Fetches the list of OAuth providers from the server once and keeps it in a static cache, turning
 * each response entry into a provider with a name, an authorization URI and a redirect URI.
 * GetOAuthProviderAsync reads that cached list to pick one provider by name. A failed fetch
 * returns null and leaves the cache unset, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using log4net;

namespace SpacesLib
{
    public class OAuthProvider
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OAuthProvider));

        public string Name { get; set; }
        public Uri AuthUrl { get; set; }
        public Uri RedirectUrl { get; set; }

        /// <summary>
        /// Null until the first fetch succeeds; once set, it is returned as is and nothing here
        /// refreshes or clears it.
        /// </summary>
        private static List<OAuthProvider> oauthProviders;

        public static async Task<List<OAuthProvider>> GetOAuthProvidersAsync()
        {
            if (oauthProviders == null)
            {
                Logger.Debug("Getting OAuth Providers...");

                var api = new GET_AuthOAuthProvidersAPI();
                var success = await api.ExecuteAsync(3).ConfigureAwait(false);
                // A failed call returns null before anything is cached, so callers must handle a
                // null list.
                if (!success)
                {
                    Logger.Error("Failed to get OAuth Providers.");
                    return null;
                }

                var providers = new List<OAuthProvider>();

                foreach (var kv in api.ResponseData)
                {
                    var info = kv.Value;
                    // A malformed authUrl or redirectUri throws UriFormatException out of this
                    // method, and the cache stays null, so the next call fetches again.
                    var provider = new OAuthProvider(info.name, new Uri(info.authUrl), new Uri(info.redirectUri));
                    providers.Add(provider);
                }

                // Published only once filled, so no caller gets a partial list.
                oauthProviders = providers;
            }

            return oauthProviders;
        }

        public static async Task<OAuthProvider> GetOAuthProviderAsync(string provider)
        {
            var providers = await GetOAuthProvidersAsync().ConfigureAwait(false);
            if (providers == null) return null;
            // Only the stored name is lowercased, so the argument must already be lowercase: a
            // provider named "MyAuth" matches "myauth" but not "MyAuth".
            return providers
                .Where(info => info.Name.ToLower() == provider)
                .FirstOrDefault();
        }

        /// <summary>
        /// Leaves Name and both URIs null.
        /// </summary>
        public OAuthProvider()
        {
        }

        public OAuthProvider(string name, Uri authUrl, Uri redirectUrl)
        {
            Name = name;
            AuthUrl = authUrl;
            RedirectUrl = redirectUrl;
        }

        public override string ToString()
        {
            return string.Format("OAuth Provider=\"{0}\", AuthUrl=\"{1}\", RedirectUrl=\"{2}\"", Name, AuthUrl, RedirectUrl);
        }
    }
}
