/*
 * Requests a share insights summary, optionally filtered by share type, and deserializes the reply
 * into a ShareResponse read through ResponseData.
 */
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_InsightsShareSummaryAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/insights/share/summary";
		public const string SHARETYPES = "shareTypes";
		public const string SHARETYPE_UPLINK = "UPLINK";
		public const string SHARETYPE_FORM_SEND = "FORM_SEND";

		public override IRestResponse Response { get { return response; } }

		public ShareResponse ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<ShareResponse> response;

		// PUBLIC API METHODS
		public GET_InsightsShareSummaryAPI(string shareTypes = "")
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
			// add query string if set
			if (!string.IsNullOrEmpty(shareTypes))
			{
				// The filter is added only for a non-empty argument. The default "" sends no
				// filter, while SHARETYPE_UPLINK gives shareTypes=UPLINK in the query string.
				Request.AddQueryParameter(SHARETYPES, shareTypes);
			}
		}
		
		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<ShareResponse>(Request).ConfigureAwait(false);
		}
	}
}
