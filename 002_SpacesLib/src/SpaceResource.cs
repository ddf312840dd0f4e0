using Newtonsoft.Json;
using SpacesLib.Models;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API spaces resource.</summary>
    internal class SpaceResource
    {
        ////////////////////////////////////////////////////////////////////////
        // "Get Spaces" API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task<List<Space>> GetSpacesAsync()
        {
            // Throws with the response content on failure, so a returned list always comes from a
            // successful call.
            GET_SpacesAPI api = new GET_SpacesAPI();

            if (!await api.ExecuteAsync().ConfigureAwait(true))
                api.ThrowExceptionWithResponseContent();

            return api.Spaces;
        }


        ////////////////////////////////////////////////////////////////////////
        // "Get Space" API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task<Space> GetSpaceByIdAsync(string spaceId, bool isSendSpace)
        {
            // isSendSpace is passed through to the request and changes which space endpoint or
            // view is used.
            GET_SpacesSpaceIdAPI api = new GET_SpacesSpaceIdAPI(spaceId, isSendSpace);

            if (!await api.ExecuteAsync().ConfigureAwait(true))
                api.ThrowExceptionWithResponseContent();

            return api.Space;
        }


        ////////////////////////////////////////////////////////////////////////
        // "Post Space" API v2
        ////////////////////////////////////////////////////////////////////////
        /// <summary>Creates a space</summary>
        /// <remarks>
        /// Spaces are created without name or description.  They're updated after creating, using PUT_SpacesSpaceIdAPI.
        /// </remarks>
        internal static async Task<Space> PostSpaceAsync(Space space)
        {
            // create the space
            POST_SpacesAPI api = new POST_SpacesAPI(space);

            if (!await api.ExecuteAsync().ConfigureAwait(true))
                api.ThrowExceptionWithResponseContent();

            // The space returned here has no name or description yet; call PutSpaceAsync
            // afterwards to set them.
            return api.Space;
        }


        ////////////////////////////////////////////////////////////////////////
        // "Post Space Duplicate" API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task<Space> DuplicateSpaceAsync(string spaceId)
        {
            POST_SpacesDuplicateAPI api = new POST_SpacesDuplicateAPI(spaceId);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            return api.Space;
        }


        ////////////////////////////////////////////////////////////////////////
        // "Get Space" with access code API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task<bool> GetSpaceByIdForNeedAccessCodeAsync(string spaceId, bool isSendSpace)
        {
            // Uses the same request as GetSpaceByIdAsync, but on purpose does not throw when it
            // fails.
            GET_SpacesSpaceIdAPI api = new GET_SpacesSpaceIdAPI(spaceId, isSendSpace);

            // The success flag is ignored because the status code is the answer this method wants.
            await api.ExecuteAsync().ConfigureAwait(true);

            // 412 Precondition Failed means an access code is needed; any other status, including
            // an error, gives false.
            return api.Response.StatusCode == HttpStatusCode.PreconditionFailed;
        }


        ////////////////////////////////////////////////////////////////////////
        // "Post Access Code" with access code API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task AccessCode(string spaceId, string accessCode)
        {
            // Throws when the server rejects the access code.
            POST_SpacesSpaceIdAccessCodeAPI api = new POST_SpacesSpaceIdAccessCodeAPI(spaceId, accessCode);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();
        }


        ////////////////////////////////////////////////////////////////////////
        // "Put Space" API v2
        ////////////////////////////////////////////////////////////////////////
        /// <summary>Updates space info: name, and description</summary>
        internal static async Task PutSpaceAsync(Space space)
        {
            PUT_SpacesSpaceIdAPI api = new PUT_SpacesSpaceIdAPI(space);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();
        }


        ////////////////////////////////////////////////////////////////////////
        // "Delete Space" API v2
        ////////////////////////////////////////////////////////////////////////
        ///
        internal static async Task DeleteSpaceAsync(string spaceId)
        {
            DELETE_SpacesIdAPI api = new DELETE_SpacesIdAPI(spaceId);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();
        }


        ////////////////////////////////////////////////////////////////////////
        // "Post Space Send" API v2
        ////////////////////////////////////////////////////////////////////////
        /// <summary>Marks the Space as sent, which will start the upload process, then sending the recipients an email.</summary>
        internal static async Task SendSpaceAsync(string spaceId, POST_SpacesSpaceIdSendAPI.SpaceSendRequest spaceSend)
        {
            // On success the server starts uploading the space and then emails the recipients.
            POST_SpacesSpaceIdSendAPI api = new POST_SpacesSpaceIdSendAPI(spaceId, spaceSend);

            if (!await api.ExecuteAsync())
            {
                // Parses the error body as a ShareError before the status is checked, so a body
                // that is not JSON throws a JSON error here instead of the API error. An empty body,
                // or one without errorMessage, goes on to the API error below.
                ShareError share = JsonConvert.DeserializeObject<ShareError>(api.Response.Content);
                string errorMessage = share?.errorMessage ?? string.Empty;
                // Deal with the series of errors we know about.
                if (api.Response.StatusCode == (HttpStatusCode)422 && errorMessage.Contains("No valid recipient"))
                {
                    // The space is deleted before throwing, so a failed send leaves no half-made
                    // space behind.
                    await DeleteSpaceAsync(spaceId);
                    throw new Exception("No valid recipient found. Your files have NOT been sent.");
                }
                else if (errorMessage.Contains("EMAIL_QUOTA_EXCEEDED_REPEATEDLY"))
                {
                    // errorMessage is itself a JSON string, so it is parsed a second time to read
                    // the error type.
                    ShareError.DailyShareErrorInfo errorInfo = JsonConvert.DeserializeObject<ShareError.DailyShareErrorInfo>(errorMessage);
                    // If the nested type is anything else, the send failed all the same and throws
                    // with the raw response content.
                    if (errorInfo.type.Equals("EMAIL_QUOTA_EXCEEDED_REPEATEDLY"))
                    {
                        await DeleteSpaceAsync(spaceId);
                        throw new Exception("Sorry, you've exceeded your daily send recipient limit.\nYour files have NOT been sent. Please try your send again later.");
                    }
                    api.ThrowExceptionWithResponseContent();
                }
                else
                {
                    // Any other failure throws with the raw response content.
                    api.ThrowExceptionWithResponseContent();
                }
            }
        }
    }
}
