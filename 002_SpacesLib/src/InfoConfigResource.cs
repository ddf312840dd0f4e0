/*
 * Runs the config request with default retries and returns its body, throwing with the response
 * text when every attempt fails.
 */
using System.Threading.Tasks;

namespace SpacesLib
{
    internal class InfoConfigResource
    {
        internal static async Task<InfoConfigResponse> GetConfigAsync()
        {
            var api = new GET_InfoConfigAPI();
            if (!await api.ExecuteAsync())
            {
                api.ThrowExceptionWithResponseContent();
            }

            return api.ResponseData;
        }
    }
}
