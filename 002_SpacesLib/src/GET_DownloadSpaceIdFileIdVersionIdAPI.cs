/*
 * Builds a GET for one version of a file's content, sent through the content REST client, with an
 * optional byte range. The untyped response keeps the body as raw bytes.
 */
using System;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_DownloadSpaceIdFileIdVersionIdAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/download/{0}/{1}/{2}";

		public override IRestResponse Response { get { return response; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse response;

		// PUBLIC API METHODS
		public GET_DownloadSpaceIdFileIdVersionIdAPI(string spaceId, string fileId, string versionId)
		{
			RestClient = API.ContentRestClient;
			Request = new RestRequest(string.Format(ResourceURL, spaceId, fileId, versionId));
			Request.Method = Method.GET;
		}

		public void SetRange(long from, long to)
		{
			// Call this before the request runs. HTTP ranges include both ends, so SetRange(0,
			// 1023) asks for the first 1024 bytes.
			Request.AddHeader("Range", string.Format("bytes={0}-{1}", from, to));
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync(Request).ConfigureAwait(false);
		}
	}
}
