/*
 * Updates a space. The given Space's id goes into the path, a flat copy of its fields is sent as
 * the JSON body, and the response is kept untyped.
 */
using System.Threading.Tasks;

using RestSharp;

namespace SpacesLib
{
	class PUT_SpacesSpaceIdAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/spaces/{0}";

		public override IRestResponse Response { get { return response; } }

		// PRIVATE INSTANCE FIELDS

		IRestResponse response;

		// PUBLIC API METHODS

		public PUT_SpacesSpaceIdAPI(SpacesLib.Space space)
		{
			// A null space throws here, when SpaceId is read.
			Request = new RestRequest(string.Format(ResourceURL, space.SpaceId));
			Request.Method = Method.PUT;
			Request.RequestFormat = DataFormat.Json;

			Request.AddBody(new PUT_SpacesSpaceIdAPI.Space(space));
		}


		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync(Request).ConfigureAwait(false);
		}

		// OTHER DATA CLASSES

		public class Space
		{
			public string id { get; set; }
			public string status { get; set; }
			public string name { get; set; }
			public string url { get; set; }
			public string description { get; set; }
			public string accessCode { get; set; }
			public long expiresAt { get; set; }

			public Space()
			{

			}

			/// <summary>
			/// Maps the library Space's properties onto the lower-case names that appear in the
			/// JSON body. The expiry is copied as a long, unchanged.
			/// </summary>
			public Space(SpacesLib.Space space)
			{
				id = space.SpaceId;
				status = space.Status;
				name = space.Name;
				url = space.Url;
				description = space.Description;
				accessCode = space.AccessCode;
				expiresAt = space.ExpiresAt;
			}
		}
	}
}
