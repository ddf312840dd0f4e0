/*
 * Holds the two logo URL strings deserialized from the branding response.
 */
namespace SpacesLib
{
    public class BrandingResponse
    {
        public string logoUrl { get; set; }
        public string alternateLogoUrl { get; set; }

    }
}
