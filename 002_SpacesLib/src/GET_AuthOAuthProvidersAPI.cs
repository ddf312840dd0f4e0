/*
 * Lists the OAuth providers as a map from key to provider info, each entry deserialized into name,
 * authUrl and redirectUri by property name.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_AuthOAuthProvidersAPI : API
    {
        public const string ResourceURL = "/v1/auth/oAuthProviders";

        private IRestResponse<Dictionary<string, OAuthProviderInfo>> response;

        /// <summary>
        /// The property names match the JSON fields as written, and a field missing from the JSON
        /// stays null.
        /// </summary>
        public class OAuthProviderInfo
        {
            public string name { get; set; }
            public string authUrl { get; set; }
            public string redirectUri { get; set; }
        }
        public override IRestResponse Response { get { return response; } }
        /// <summary>
        /// Read this after ExecuteAsync, because it dereferences the stored response.
        /// </summary>
        public Dictionary<string, OAuthProviderInfo> ResponseData { get { return response.Data; } }

        public GET_AuthOAuthProvidersAPI()
        {
            Request = new RestRequest(ResourceURL);
            Request.Method = Method.GET;
        }

        protected async override Task ExecuteRequestAsync()
        {
            response = await RestClient.ExecuteTaskAsync<Dictionary<string, OAuthProviderInfo>>(this.Request).ConfigureAwait(false);
        }
    }
}
