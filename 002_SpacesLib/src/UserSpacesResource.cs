/*
 * Fetches the user's spaces of one type through a single request and returns the parsed list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API user spaces resource.</summary>
    internal class UserSpacesResource
    {
        /// <summary>
        /// The limit, which defaults to 0, is passed to the request unchanged.
        /// </summary>
        internal static async Task<List<Space>> GetSpacesAsync(SpacesType spacesType, int limit = 0)
        {
            GET_UserSpacesV2API api = new GET_UserSpacesV2API(spacesType, limit);
            if (!await api.ExecuteAsync().ConfigureAwait(true))
            {
                // Unlike the other resource classes, this one throws a fixed message that does not
                // include the response content.
                throw new Exception("GET_UsersSpacesV2API failed.");
            }

            return api.Spaces;
        }
    }
}
