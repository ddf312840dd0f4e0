/*
 * Uploads one chunk of a file in resumable mode. The caller supplies the chunk number, sizes,
 * identifier, name and chunk buffer, which go as multipart form fields plus a file part to the
 * content client, and the response holds a SpaceFile.
 */
using System;
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class POST_UploadResumableSpaceIdFileIdAPI : API
    {
        public const string ResourceURL = "/v1/upload/resumable/{0}";

        private IRestResponse<SpaceFile> response;
        public override IRestResponse Response { get { return this.response; } }
        public SpaceFile SpaceFile { get { return this.response.Data; } }

        public POST_UploadResumableSpaceIdFileIdAPI(string spaceId, string fileId, int resumableChunkNumber, int resumableCurrentChunkSize, int resumableChunkSize, long resumableTotalSize, string resumableIdentifier, string resumableFilename, byte[] bytes)
        {
            // Replaces the API client that the field initializer assigned, so upload traffic goes
            // through the content client.
            this.RestClient = API.ContentRestClient;

            string resource = string.Format(POST_UploadResumableSpaceIdFileIdAPI.ResourceURL, spaceId);
            // Without a file id the path ends at the space, /v1/upload/resumable/s1; with "f2" it
            // becomes /v1/upload/resumable/s1/f2.
            if (!string.IsNullOrEmpty(fileId))
            {
                resource += "/" + fileId;
            }

            this.Request = new RestRequest(resource);
            this.Request.Method = Method.POST;
            // Forces multipart encoding so the form fields and the file travel in the same body.
            this.Request.AlwaysMultipartFormData = true;
            this.Request.AddParameter("resumableChunkNumber", resumableChunkNumber, ParameterType.GetOrPost);
            this.Request.AddParameter("resumableCurrentChunkSize", resumableCurrentChunkSize, ParameterType.GetOrPost);
            this.Request.AddParameter("resumableChunkSize", resumableChunkSize, ParameterType.GetOrPost);
            this.Request.AddParameter("resumableTotalSize", resumableTotalSize, ParameterType.GetOrPost);
            this.Request.AddParameter("resumableIdentifier", resumableIdentifier, ParameterType.GetOrPost);
            this.Request.AddParameter("resumableFilename", resumableFilename, ParameterType.GetOrPost);

            // Example: a chunk size of 1048576 and a total of 2500000 make chunk 3 carry 402848
            // bytes, so only that prefix of the buffer is copied and sent; bytes must hold at
            // least that many.
            if (resumableCurrentChunkSize < resumableChunkSize) // last chunk downsize bytes array
            {
                var downsized = new byte[resumableCurrentChunkSize];
                Array.Copy(bytes, downsized, resumableCurrentChunkSize);
                this.Request.AddFile("file", downsized, resumableFilename);
            }
            else
            {
                this.Request.AddFile("file", bytes, resumableFilename);
            }
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<SpaceFile>(this.Request).ConfigureAwait(false);
        }
    }
}
