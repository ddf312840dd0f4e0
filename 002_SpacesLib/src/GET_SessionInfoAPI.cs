/*
 * Queries the current session's info with a GET and deserializes the reply into a LoginResponse,
 * the same shape a login returns. Read it through ResponseData after the request runs.
 */
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class GET_SessionInfoAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/auth/sessionInfo";

		public override IRestResponse Response { get { return response; } }

		public LoginResponse ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<LoginResponse> response;

		// PUBLIC API METHODS

		public GET_SessionInfoAPI()
        {
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<LoginResponse>(Request).ConfigureAwait(false);
		}
	}
}
