/*
 * Exchanges an OAuth authorization code with the named provider for a LoginResponse, passing the
 * code and redirect URL as escaped query values in a POST with no body.
 */
using System.Threading.Tasks;
using RestSharp;
using System;

namespace SpacesLib
{
    internal class POST_OAuthLoginAPI : API
    {
        private const string ResourceURL = "/v1/oauth/{0}?device=windows&authCode={1}";

        IRestResponse<LoginResponse> response;
        public override IRestResponse Response { get { return response; } }
        public LoginResponse ResponseData { get { return response.Data; } }

        public POST_OAuthLoginAPI(string providerName, string code, string redirectionUrl)
        {
            // Escaping keeps reserved characters inside the value, so "a/b+c" becomes "a%2Fb%2Bc".
            string encodedCode = Uri.EscapeDataString(code);

            string resource = string.Format(ResourceURL, providerName, encodedCode);

            // EscapeDataString throws ArgumentNullException on null, so redirectionUrl must be
            // supplied; its own '?' and '&' end up encoded.
            string encodedRedirectionUrl = Uri.EscapeDataString(redirectionUrl);
            resource += "&redirectUrl=" + encodedRedirectionUrl;

            Request = new RestRequest(resource);
            Request.Method = Method.POST;
        }

        protected async override Task ExecuteRequestAsync()
        {
            response = await this.RestClient.ExecuteTaskAsync<LoginResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
