/*
 * Logs in through the v3 endpoint, sending email, password and a request token as one JSON object
 * and deserializing a LoginResponse.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class POST_AuthLoginAPI : API
    {
        public const string ResourceURL = "/v3/auth/login";

        IRestResponse<LoginResponse> response;
        public override IRestResponse Response { get { return response; } }
        public LoginResponse ResponseData { get { return this.response.Data; } }

        public POST_AuthLoginAPI(string email, string password, string requestToken)
        {
            this.Request = new RestRequest(POST_AuthLoginAPI.ResourceURL);

            this.Request.Method = Method.POST;
            // The JSON format is set before AddBody, which serializes the body with the format the
            // request has at that moment.
            this.Request.RequestFormat = DataFormat.Json;

            // These keys become the JSON field names: {"email":..., "password":...,
            // "requestToken":...}.
            Dictionary<string, object> body = new Dictionary<string, object> { { "email", email }, { "password", password }, { "requestToken", requestToken } };
            this.Request.AddBody(body);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<LoginResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
