/*
 * Fetches the login types available for an email as a string-to-string map deserialized from the
 * JSON object in the response.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_AuthLoginTypesAPI : API
    {
        public const string ResourceURL = "/v1/auth/loginTypes";

        private IRestResponse<Dictionary<string, string>> response;

        public override IRestResponse Response { get { return this.response; } }
        /// <summary>
        /// Reads the stored response, so it needs a completed ExecuteAsync; each JSON property
        /// becomes one key with its string value.
        /// </summary>
        public Dictionary<string, string> LoginTypesResponse { get { return this.response.Data; } }

        public GET_AuthLoginTypesAPI(string email)
        {
            Request = new RestRequest(ResourceURL, Method.GET);
            Request.AddParameter("email", email);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<Dictionary<string, string>>(this.Request).ConfigureAwait(false);
        }
    }
}
