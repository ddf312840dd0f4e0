/*
 * Requests the insights summary for one space by id and deserializes the reply into a Space,
 * available through ResponseData.
 */
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_InsightsSpaceSummaryAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/insights/space/{0}/summary";

		public override IRestResponse Response { get { return response; } }

		/// <summary>
		/// Throws if read before the request runs, because response is still null then.
		/// </summary>
		public Space ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<Space> response;

		// PUBLIC API METHODS
		public GET_InsightsSpaceSummaryAPI(string spaceId)
		{
			Request = new RestRequest(string.Format(ResourceURL, spaceId));
			Request.Method = Method.GET;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<Space>(Request).ConfigureAwait(false);
		}
	}
}
