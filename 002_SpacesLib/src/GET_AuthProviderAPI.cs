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
            // Unlike the OAuth login call, neither the code nor the provider is escaped here.
            string resource = string.Format(ResourceURL, providerName, authCode);
            if (!string.IsNullOrEmpty(redirectUrl))
            {
                // The value is appended raw, so a URL that contains '&' or '?' changes the query.
                resource += "&redirectUrl=" + redirectUrl;
            }

            // Optional parameters. A null or empty value leaves the key out entirely.
            if(!string.IsNullOrEmpty(inletType))
            {
                resource += "&inletType=" + inletType;
            }

            Request = new RestRequest(resource);
            Request.Method = Method.GET;
        }

        protected async override Task ExecuteRequestAsync()
        {
            var response = await RestClient.ExecuteTaskAsync<LoginResponse>(this.Request).ConfigureAwait(false);
            this.response = response;
        }
    }
}
