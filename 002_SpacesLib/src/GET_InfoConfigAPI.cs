/*
 * Fetches the server configuration (web base URL, client version limits, a Castle flag) into
 * InfoConfigResponse for InfoConfigResource.
 */
using System.Threading.Tasks;
using RestSharp;

namespace SpacesLib
{
    internal class GET_InfoConfigAPI : API
    {
        public const string ResourceURL = "/v1/info/config";

        private IRestResponse<InfoConfigResponse> response;

        public override IRestResponse Response
        {
            get { return response; }
        }
        public InfoConfigResponse ResponseData { get { return this.response.Data; } }

        public GET_InfoConfigAPI()
        {
            Request = new RestRequest(Method.GET);
            Request.Resource = ResourceURL;
            // Sends the static UserAgent as a per-request header too; it is read at construction,
            // so SetUserAgent must have run first.
            Request.AddHeader("User-Agent", UserAgent);
        }

        protected async override Task ExecuteRequestAsync()
        {
            this.response = await RestClient.ExecuteTaskAsync<InfoConfigResponse>(this.Request).ConfigureAwait(false);
        }
    }
}
