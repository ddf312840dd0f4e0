/*
 * Asks the server to duplicate a space and returns the Space deserialized from the response.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class POST_SpacesDuplicateAPI : API
    {
        public const string ResourceURL = "/v1/spaces/{0}/duplicate";

        IRestResponse<Space> response;
        public override IRestResponse Response { get { return response; } }
        /// <summary>
        /// Needs a completed ExecuteAsync, because it reads the stored response.
        /// </summary>
        public Space Space { get { return response.Data; } }

        public POST_SpacesDuplicateAPI(string spaceId)
        {
            // The id appears twice, in the path and again as spaceId in the JSON body, so "s1"
            // gives /v1/spaces/s1/duplicate with {"spaceId":"s1"}.
            this.Request = new RestRequest(string.Format(POST_SpacesDuplicateAPI.ResourceURL, spaceId));

            this.Request.Method = Method.POST;
            this.Request.RequestFormat = DataFormat.Json;

            Dictionary<string, object> body = new Dictionary<string, object> { { "spaceId", spaceId } };
            this.Request.AddBody(body);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<Space>(this.Request).ConfigureAwait(false);
        }
    }
}
