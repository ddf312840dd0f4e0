/*
 * Downloads a space preview through the preview REST client and offers the raw body decoded either
 * as a System.Drawing image or as a WPF BitmapImage.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

using RestSharp;

namespace SpacesLib
{
	class GET_PreviewsSpaceIdAPI : API
	{
		// PUBLIC INSTANCE PROPERTIES

		public const string ResourceURL = "/v1/previews/{0}";

		public override IRestResponse Response { get { return response; } }

		/// <summary>
		/// Decodes the body again on every read. The stream is left open, which Image.FromStream
		/// needs for as long as the image lives.
		/// </summary>
		public System.Drawing.Image Image { get { return System.Drawing.Image.FromStream(new MemoryStream(response.RawBytes)); } }

		public BitmapImage BitmapImage { get {
				// Each read also builds a new bitmap. If RawBytes is null, the MemoryStream
				// constructor throws.
				BitmapImage bmp = new BitmapImage();
				bmp.BeginInit();
				bmp.StreamSource = new MemoryStream(response.RawBytes);
				bmp.EndInit();
				return bmp;
			}
		}

		// PRIVATE INSTANCE FIELDS

		IRestResponse response;

		// PUBLIC API METHODS
		public GET_PreviewsSpaceIdAPI(string spaceId)
		{
			RestClient = API.PreviewRestClient;
			Request = new RestRequest(string.Format(ResourceURL, spaceId));
			Request.Method = Method.GET;
		}

		// PRIVATE METHODS
		protected async override Task ExecuteRequestAsync()
		{
			response = await RestClient.ExecuteTaskAsync(Request).ConfigureAwait(false);
		}
	}
}
