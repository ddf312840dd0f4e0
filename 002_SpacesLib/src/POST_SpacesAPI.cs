/*
 * Creates a space by POSTing a JSON copy of the given Space, built with the PUT request's data
 * class. The reply is deserialized into a Space.
 */
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
	class POST_SpacesAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/spaces";

		public override IRestResponse Response { get { return response; } }

		public Space Space { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<Space> response;

		// PUBLIC API METHODS
		public POST_SpacesAPI(Space space)
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.POST;
			Request.RequestFormat = DataFormat.Json;

			// Sends only the id, status, name, url, description, access code and expiry, as mapped
			// by that class.
			Request.AddBody(new PUT_SpacesSpaceIdAPI.Space(space));
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<Space>(Request).ConfigureAwait(false);
		}
	}
}
