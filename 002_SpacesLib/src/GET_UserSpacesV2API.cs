/*
 * Lists the user's spaces of one type through the v2 endpoint, with an optional limit. The JSON
 * array is read into GET_UserSpaces_Space records. Spaces converts each record with ToSpace and
 * builds a new list on every read.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Newtonsoft.Json;
using RestSharp;

namespace SpacesLib
{
	class GET_UserSpacesV2API : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v2/users/spaces";

		public override IRestResponse Response { get { return response; } }

		public List<GET_UserSpaces_Space> ResponseData { get { return response.Data; } }

		public List<Space> Spaces
		{
			get
			{
				List<Space> spaces = new List<Space>();

				// Throws when ResponseData is null, for example before the request has run.
				foreach (GET_UserSpaces_Space space in ResponseData)
				{
					spaces.Add(space.ToSpace());
				}

				return spaces;
			}
		}

		// PRIVATE INSTANCE FIELDS

		IRestResponse<List<GET_UserSpaces_Space>> response;

		// PUBLIC API METHODS

		public GET_UserSpacesV2API(SpacesType spaceType, int limit = 0)
		{
			Request = new RestRequest(ResourceURL);
			Request.Method = Method.GET;
			// The enum member's name is sent as the type value. On a GET, RestSharp puts these
			// parameters in the query string.
			Request.AddParameter("type", spaceType.ToString());
			// A limit of zero or less, including the default, sends no limit.
			if (limit>0)
			{
				Request.AddParameter("limit", limit);
			}
		}

		// PRIVATE METHODS

		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync<List<GET_UserSpaces_Space>>(Request);
		}

		// OTHER DATA CLASSES

		public class GET_UserSpaces_Space
		{
			public string spaceId { get; set; }
			public string spaceUrl { get; set; }
			public string spaceName { get; set; }
			public string sampleFileName { get; set; }
			public string filesMacroType { get; set; }
			public int numberFiles { get; set; }
			public int numberComments { get; set; }
			public int numberAnnotations { get; set; }
			public long createdAt { get; set; }
			public long activeAt { get; set; }
			public Boolean hasAccessCode { get; set; }
			public Boolean isObfuscated { get; set; }
			public User creator { get; set; }
			public List<SpaceFile> fileSampling { get; set; }
			public Uri previewUrl { get; set; }

			/// <summary>
			/// Copies the id, URL, name, file count, sample file name, file type and both
			/// timestamps. The record's other fields are not carried over.
			/// </summary>
			internal Space ToSpace()
			{
				Space space = new Space();

				space.SpaceId = spaceId;
				space.Url = spaceUrl;
				space.Name = spaceName;
				space.NumberFiles = numberFiles;
				space.SampleFileName = sampleFileName;
				space.FilesMacroType = filesMacroType;
				space.CreationTime = createdAt;
				space.ActiveAt = activeAt;

				if (previewUrl!=null)
				{
					// With no preview URL, Preview is left as new Space() set it.
					space.Preview = new System.Windows.Media.Imaging.BitmapImage(previewUrl);
				}

				return space;
			}
		}
	}
}
