/*
 * Fetches a page of received-share summaries, optionally filtered by share type, and deserializes
 * them into ShareResponse.Share items whose display properties are computed there.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RestSharp;
#pragma warning disable 0649

namespace SpacesLib
{
    internal class GET_InsightsShareSummaryReceivedAPI : API
    {
        public const string ResourceURL = "/v1/insights/share/summary/received";

        private IRestResponse<List<ShareResponse.Share>> response;

        public override IRestResponse Response { get { return response; } }
        public List<ShareResponse.Share> ResponseData { get { return this.response.Data; } }

        public GET_InsightsShareSummaryReceivedAPI(int limit, int offset, string[] shareTypes)
        {
            this.Request = new RestRequest(ResourceURL, Method.GET);
            // A limit of 0 turns paging off, so neither limit nor offset is sent and offset is
            // ignored; limit 50 with offset 100 gives ?limit=50&offset=100.
            if (limit != 0)
            {
                this.Request.AddQueryParameter("limit", limit.ToString());
                this.Request.AddQueryParameter("offset", offset.ToString());
            }

            if (shareTypes != null)
            {
                // Each type becomes a repeated query parameter, so {"A","B"} gives
                // shareTypes=A&shareTypes=B; a null or empty array adds none.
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
