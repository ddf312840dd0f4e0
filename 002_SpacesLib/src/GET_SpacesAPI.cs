/*
 * Lists spaces with a GET and deserializes the JSON array into a list of Space, exposed through
 * Spaces.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_SpacesAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/spaces";

		public override IRestResponse Response { get { return response; } }

		/// <summary>
		/// Throws if read before the request has run, because response is null until then.
		/// </summary>
		public List<Space> Spaces { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<List<Space>> response;

		// PUBLIC API METHODS
		public GET_SpacesAPI()
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
			Request.RequestFormat = DataFormat.Json;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<List<Space>>(Request).ConfigureAwait(false);
		}
	}
}
