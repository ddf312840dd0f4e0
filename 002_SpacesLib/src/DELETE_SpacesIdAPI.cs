/*
 * Deletes a space by id with an untyped DELETE request, so the shared retry loop decides success
 * from the status code alone.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class DELETE_SpacesIdAPI : API
    {
        public const string ResourceURL = "/v1/spaces/{0}";

        private IRestResponse response;
        public override IRestResponse Response { get { return this.response; } }

        public DELETE_SpacesIdAPI(string spaceId)
        {
            // For spaceId "abc" the path becomes /v1/spaces/abc.
            this.Request = new RestRequest(string.Format(DELETE_SpacesIdAPI.ResourceURL, spaceId));
            this.Request.Method = Method.DELETE;
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync(this.Request).ConfigureAwait(false);
        }
    }
}
