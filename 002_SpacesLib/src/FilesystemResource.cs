/*
 * Lists the files in a space and deletes a single file by id, each through one request object. A
 * failed request is passed to ThrowExceptionWithResponseContent.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API SpacesFilesystem resource.</summary>
    internal class FilesystemResource
    {
        /// <summary>Get the spaces files.</summary>
        internal static async Task<List<SpaceFile>> GetSpaceFilesAsync(string spaceId)
        {
            GET_FilesSpaceIdAPI api = new GET_FilesSpaceIdAPI(spaceId);

            if (!await api.ExecuteAsync().ConfigureAwait(true)) api.ThrowExceptionWithResponseContent();

            // Returns the Files list from the response wrapper rather than the wrapper itself.
            return api.ResponseData.Files;
        }




        /// <summary>Delete a file from a Space.</summary>
        internal static async Task DeleteSpaceFileAsync(string spaceId, string fileId)
        {
            DELETE_FilesSpaceIdFileIdAPI api = new DELETE_FilesSpaceIdFileIdAPI(spaceId, fileId);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();
        }
    }
}
