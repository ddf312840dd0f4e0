using System;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>Class for the API SAML resource.</summary>
    internal class SamlResource
    {
        /// <summary>Get email SAML identity provider URI.</summary>
        internal static async Task<Uri> GetUriForEmail(string email)
        {
            // The SAML provider uri is looked up by email, so the email domain decides which
            // provider the user is sent to.
            GET_SamlLoginSsoAPI api = new GET_SamlLoginSsoAPI(email);

            if (!await api.ExecuteAsync()) api.ThrowExceptionWithResponseContent();

            return api.ResponseUri;
        }
    }
}
