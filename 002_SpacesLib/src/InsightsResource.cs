/*
 * Calls the insights endpoints for a space summary and for share summaries. It offers totals
 * filtered by share type, plus the sent and received share lists fetched with limit and offset.
 * Every method passes a failed request to ThrowExceptionWithResponseContent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API Insights resource.</summary>
    internal class InsightsResource
    {
        /// <summary>
        /// Only success is checked; the response data is not returned to the caller.
        /// </summary>
        internal static async Task GetSpaceSummaryAsync(string spaceId)
        {
            GET_InsightsSpaceSummaryAPI api = new GET_InsightsSpaceSummaryAPI(spaceId);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();
        }

        /// <summary>
        /// The default empty shareTypes string is passed to the request unchanged.
        /// </summary>
        internal static async Task<ShareResponse> GetShareSummaryAsync(string shareTypes = "")
        {
            GET_InsightsShareSummaryAPI api = new GET_InsightsShareSummaryAPI(shareTypes);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        /// <summary>
        /// Limit, offset and the shareTypes array, which is null when omitted, go straight to the
        /// request. Any checking of them happens outside this method.
        /// </summary>
        internal static async Task<List<ShareResponse.Share>> GetShareSummarySentAsync(
            int limit, int offset, string[] shareTypes = null)
        {
            GET_InsightsShareSummarySentAPI api =
                new GET_InsightsShareSummarySentAPI(limit, offset, shareTypes);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }

        /// <summary>
        /// Mirrors GetShareSummarySentAsync but asks the received-shares endpoint.
        /// </summary>
        internal static async Task<List<ShareResponse.Share>> GetShareSummaryReceivedAsync(
            int limit, int offset, string[] shareTypes = null)
        {
            GET_InsightsShareSummaryReceivedAPI api =
                new GET_InsightsShareSummaryReceivedAPI(limit, offset, shareTypes);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }
    }
}
