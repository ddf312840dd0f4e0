/*
 * Fetches branding data through GET_BrandingLogoURL with default retries, throwing with the
 * response body if all attempts fail.
 */
using System.Threading.Tasks;

namespace SpacesLib
{
    public class BrandingResource
    {
        public static async Task<BrandingResponse> GetBrandingAsync()
        {
            var api = new GET_BrandingLogoURL();
            if (!await api.ExecuteAsync())
            {
                api.ThrowExceptionWithResponseContent();
            }

            return api.ResponseData;

        }
    }
}
