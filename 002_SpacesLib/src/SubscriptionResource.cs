/*
 * Fetches the current subscription with one request and returns the parsed response. A failed
 * request is passed to ThrowExceptionWithResponseContent.
 */
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API Subscription resource.</summary>
    internal class SubscriptionResource
    {
        /// <summary>Get current subscription.</summary>
        internal static async Task<SubscriptionResponse> GetSubscriptionAsync()
        {
            GET_Subscription api = new GET_Subscription();

            if (!await api.ExecuteAsync())
                api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }
    }
}
