/*
 * Fetches the current user with a GET and deserializes the reply into a User. ResponseData can be
 * read once ExecuteRequestAsync has stored the response.
 */
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
	class GET_UsersCurrentAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/users/current";

		public override IRestResponse Response { get { return response; } }

		public User ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<User> response;

		// PUBLIC API METHODS
		public GET_UsersCurrentAPI()
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<User>(Request).ConfigureAwait(false);
		}
	}
}
