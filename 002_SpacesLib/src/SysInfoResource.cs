/*
 * Fetches the server's base service URLs as a name-to-URL dictionary. A failed request goes to
 * ThrowExceptionWithResponseContent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API SysInfo resource.</summary>
    internal class SysInfoResource
    {
        /// <summary>Get server service urls.</summary>
        internal static async Task<Dictionary<string, string>> GetBaseUrlsAsync()
        {
            GET_InfoBaseUrlAPI api = new GET_InfoBaseUrlAPI();

            if (!await api.ExecuteAsync())
                api.ThrowExceptionWithResponseContent();

            // The dictionary is taken from the response without changes.
            return api.ResponseData;
        }
    }
}
