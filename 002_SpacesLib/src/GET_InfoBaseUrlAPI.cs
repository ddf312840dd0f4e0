/*
 * Requests the service's base-URL info with a GET and deserializes the JSON reply into a
 * string-to-string dictionary.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_InfoBaseUrlAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/info/baseUrl";

		public override IRestResponse Response { get { return response; } }

		/// <summary>
		/// Throws if read before the request has run, since response is only assigned in
		/// ExecuteRequestAsync.
		/// </summary>
		public Dictionary<string, string> ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<Dictionary<string, string>> response;

		// PUBLIC API METHODS
		public GET_InfoBaseUrlAPI()
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<Dictionary<string, string>>(Request).ConfigureAwait(false);
		}
	}
}
