using System;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	/// <summary>
	/// Ends the session on the server.
	/// </summary>
	class POST_AuthLogoutAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/auth/logout";

		public override IRestResponse Response { get { return response; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse response;

		// PUBLIC API METHODS

		public POST_AuthLogoutAPI()
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.POST;
			Request.RequestFormat = DataFormat.Json;
			// The cookie is taken from SessionToken when this object is built, so a later change
			// is not sent. It goes through AddCookie, since RestSharp's cookie container replaces a
			// Cookie header.
			Request.AddCookie("sessionId", SessionToken);
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
        {
			response = await RestClient.ExecuteTaskAsync(Request).ConfigureAwait(false);
        }
	}
}
