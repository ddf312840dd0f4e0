using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    /// <summary>
    /// Exchanges an auth code with the provider through a GET.
    /// </summary>
    internal class GET_AuthProviderAPI : API
    {
        public const string ResourceURL = "/v1/auth/{0}?authCode={1}";

        private IRestResponse<LoginResponse> response;
        public override IRestResponse Response { get { return response; } }
        public LoginResponse ResponseData { get { return response.Data; } }

        public GET_AuthProviderAPI(string providerName, string authCode, string redirectUrl, string inletType)
        {
            // Every value is escaped, so reserved characters stay part of it in the path or query.
            string resource = string.Format(ResourceURL, Uri.EscapeDataString(providerName), Uri.EscapeDataString(authCode));
            if (!string.IsNullOrEmpty(redirectUrl))
            {
                // Escaped, so the URL's own '?' and '&' stay part of the value.
                resource += "&redirectUrl=" + Uri.EscapeDataString(redirectUrl);
            }

            // Optional parameters. A null or empty value leaves the key out entirely.
            if(!string.IsNullOrEmpty(inletType))
            {
                resource += "&inletType=" + Uri.EscapeDataString(inletType);
            }

            Request = new RestRequest(resource);
            Request.Method = Method.GET;
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await RestClient.ExecuteTaskAsync<LoginResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
