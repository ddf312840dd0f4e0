/*
 * Same request shape as the received-summary call, but for shares sent, returning a list of
 * ShareResponse.Share.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
#pragma warning disable 0649

namespace SpacesLib
{
    internal class GET_InsightsShareSummarySentAPI : API
    {
        public const string ResourceURL = "/v1/insights/share/summary/sent";

        private IRestResponse<List<ShareResponse.Share>> response;

        public override IRestResponse Response { get { return response; } }
        public List<ShareResponse.Share> ResponseData { get { return this.response.Data; } }

        public GET_InsightsShareSummarySentAPI(int limit, int offset, string[] shareTypes)
        {
            this.Request = new RestRequest(ResourceURL, Method.GET);
            // Paging parameters are sent as a pair only when limit is non-zero; with limit 0 the
            // offset argument is dropped.
            if (limit != 0)
            {
                this.Request.AddQueryParameter("limit", limit.ToString());
                this.Request.AddQueryParameter("offset", offset.ToString());
            }

            if (shareTypes != null)
            {
                // Every share type is added separately, so the key repeats once per type; a null
                // array skips filtering.
                foreach (string shareType in shareTypes)
                {
                    this.Request.AddQueryParameter("shareTypes", shareType);
                }
            }
        }

        protected override async Task ExecuteRequestAsync()
        {
            this.response = await this.RestClient.ExecuteTaskAsync<List<ShareResponse.Share>>(this.Request).ConfigureAwait(false);
        }
    }
}
