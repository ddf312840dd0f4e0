/*
 * Posts an access code for one space; only the status code of the untyped response decides
 * success.
 */
using RestSharp;
using System;
using System.Threading.Tasks;

namespace SpacesLib
{
    internal class POST_SpacesSpaceIdAccessCodeAPI : API
    {
        public const string ResourceURL = "/v1/spaces/{0}/accessCode";

        private IRestResponse response;
        public override IRestResponse Response { get { return this.response; } }

        public POST_SpacesSpaceIdAccessCodeAPI(string spaceId, string accessCode)
        { 
            this.Request = new RestRequest(string.Format(POST_SpacesSpaceIdAccessCodeAPI.ResourceURL, spaceId));
            this.Request.Method = Method.POST;
            this.Request.RequestFormat = DataFormat.Json;
            // The body is the bare access code string serialized as JSON rather than an object, so
            // "1234" is sent as a quoted JSON string.
            this.Request.AddBody(accessCode);
        }
    
        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync(this.Request).ConfigureAwait(false);
        }
    }
}
