/*
 * Fetches one space by its id with a GET and deserializes the reply into a Space.
 */
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
	class GET_SpacesSpaceIdAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/spaces/{0}";

		public override IRestResponse Response { get { return response; } }

		public Space Space { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<Space> response;

		// PUBLIC API METHODS
		public GET_SpacesSpaceIdAPI(string spaceId, bool isSendSpace)
		{
			Request = new RestRequest(string.Format(ResourceURL, spaceId));
			Request.Method = Method.GET;

			if (isSendSpace)
			{
				// Send spaces are requested with status=SEND in the query string. Other spaces get
				// no status parameter.
				Request.AddQueryParameter("status", "SEND");
			}
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<Space>(Request).ConfigureAwait(false);
		}
	}
}
