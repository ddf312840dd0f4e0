/*
 * Sends a DELETE for one file in one space; the untyped response is kept only so ExecuteAsync can
 * judge its status code.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class DELETE_FilesSpaceIdFileIdAPI : API
    {
        public const string ResourceURL = "/v1/files/{0}/{1}";

        private IRestResponse response;
        public override IRestResponse Response { get { return this.response; } }

        public DELETE_FilesSpaceIdFileIdAPI(string spaceId, string fileId)
        {
            // Ids are inserted as given, spaceId first and then fileId, so "s1" and "f2" give
            // /v1/files/s1/f2.
            this.Request = new RestRequest(string.Format(DELETE_FilesSpaceIdFileIdAPI.ResourceURL, spaceId, fileId));
            this.Request.Method = Method.DELETE;
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync(this.Request).ConfigureAwait(false);
        }
    }
}
