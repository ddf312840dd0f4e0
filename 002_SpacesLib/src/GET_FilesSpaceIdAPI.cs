/*
 * Fetches the files of one space with a GET and deserializes the JSON reply into a Space.
 */
using System;
using System.Threading.Tasks;

using RestSharp;
using RestSharp.Serialization.Json;

namespace SpacesLib
{
	class GET_FilesSpaceIdAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/files/{0}";

		public override IRestResponse Response { get { return response; } }

		public Space ResponseData
		{
			get
			{
				// Valid only after the request has run. Response stays null until
				// ExecuteRequestAsync assigns it, so an earlier read throws.
				return response.Data;
			}
		}


		// PRIVATE INSTANCE FIELDS

		IRestResponse<Space> response;

		// PUBLIC API METHODS
		public GET_FilesSpaceIdAPI(string spaceId)
		{
			Request = new RestRequest(string.Format(ResourceURL, spaceId));
			Request.Method = Method.GET;
			Request.RequestFormat = DataFormat.Json;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<Space>(Request).ConfigureAwait(false);
		}
	}
}
