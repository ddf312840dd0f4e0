/*
 * Logs in with a one-time-use token. It POSTs the user id and token as JSON, sends the given
 * session id as a sessionId cookie, and deserializes the reply into a LoginResponse.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class POST_AuthLoginWithOneTimeUseTokenAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/auth/loginWithOneTimeUseToken";

		public override IRestResponse Response { get { return response; } }

		public LoginResponse ResponseData { get { return response.Data; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse<LoginResponse> response;

		// PUBLIC API METHODS

		public POST_AuthLoginWithOneTimeUseTokenAPI(string userId, string token, string sessionId)
        {
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.POST;
			Request.RequestFormat = DataFormat.Json;
			Request.AddCookie("sessionId", sessionId);

			var data = new Dictionary<string, object>();
			data.Add("userId", userId);
			data.Add("oneTimeUseToken", token);

			// AddBody writes the dictionary as JSON because RequestFormat was set to Json first.
			// The dictionary keys become the field names.
			Request.AddBody(data);
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<LoginResponse>(Request).ConfigureAwait(false);
		}
	}
}
