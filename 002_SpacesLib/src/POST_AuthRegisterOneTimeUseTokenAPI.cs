/*
 * Registers a one-time-use token for a user by POSTing the token and user id as one JSON object.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class POST_AuthRegisterOneTimeUseTokenAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/auth/registerOneTimeUseToken";

		public override IRestResponse Response { get { return response; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse response;

		// PUBLIC API METHODS

		public POST_AuthRegisterOneTimeUseTokenAPI(string token, string userId)
        {
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.POST;
			Request.RequestFormat = DataFormat.Json;

			var data = new Dictionary<string, object>();
			data.Add("oneTimeUseToken", token);
			data.Add("userId", userId);

			Request.AddBody(data);
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
        {
            // The reply is deserialized as a LoginResponse but kept only through the untyped
            // Response. Callers see its status and raw content, not typed data.
            response = await RestClient.ExecuteTaskAsync<LoginResponse>(Request).ConfigureAwait(false);
        }
	}
}
