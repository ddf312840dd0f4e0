using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API Contact resource.</summary>
    internal class ContactResource
    {
        /// <summary>Get list of contacts.</summary>
        internal static async Task<List<Contact>> GetContactsAsync()
        {
            // Throws on failure, so callers can tell a failed request apart from a genuinely empty
            // contact list.
            GET_ContactsAPI api = new GET_ContactsAPI();

            if (!await api.ExecuteAsync())
                api.ThrowExceptionWithResponseContent();

            return api.ResponseData;
        }
    }
}
