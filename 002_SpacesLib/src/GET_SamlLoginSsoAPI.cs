using System;
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	/// <summary>
	/// Asks the service where to send the user for single sign-on and reads the redirect target
	/// rather than following it.
	/// </summary>
	class GET_SamlLoginSsoAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/saml/loginSSO";

		public override IRestResponse Response { get { return response; } }

		public Uri ResponseUri
		{
			get
			{
				// Header names are matched ignoring case, as HTTP allows; returns null when no
				// Location header is present.
				foreach (Parameter h in Response.Headers)
				{
					if (h.Name.Equals("Location", StringComparison.OrdinalIgnoreCase))
						return new Uri((string)h.Value);
				}

				return null;
			}
		}

		// PRIVATE INSTANCE FIELDS

		IRestResponse<string> response;

		// PUBLIC API METHODS

		public GET_SamlLoginSsoAPI(string email)
		{
			// The no-redirect client keeps the redirect response, so its Location header stays
			// readable.
			RestClient = API.NoRedirectRestClient;

			ShouldSucceedOnRedirect = true;
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
			Request.AddQueryParameter("email", email);
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<string>(Request).ConfigureAwait(false);
		}
	}
}
