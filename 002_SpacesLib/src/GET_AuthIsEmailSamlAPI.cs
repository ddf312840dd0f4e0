/*
 * Asks the server whether an email address belongs to a SAML login and exposes the deserialized
 * boolean.
 */
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_AuthIsEmailSamlAPI : API
    {
        public const string ResourceURL = "/v1/auth/isEmailSAML";

        private IRestResponse<bool> response;

        public override IRestResponse Response { get { return this.response; } }
        /// <summary>
        /// Valid only after ExecuteAsync has stored a response, since it reads the stored response
        /// directly.
        /// </summary>
        public bool IsSaml { get { return this.response.Data; } }

        public GET_AuthIsEmailSamlAPI(string email)
        {
            Request = new RestRequest(ResourceURL, Method.GET);
            // On a GET, RestSharp puts this parameter in the query string as email=<value>.
            Request.AddParameter("email", email);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<bool>(this.Request).ConfigureAwait(false);
        }
    }
}
