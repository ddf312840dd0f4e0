using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace SpacesLib
{
    /// <summary>Class for the API SpacesFilePreview resource.</summary>
    internal class FilePreviewResource
    {
        /// <summary>Gets preview image from the Space API v2.</summary>
        internal static async Task<BitmapImage> GetSpacePreviewAsync(string spaceId)
        {
            GET_PreviewsSpaceIdAPI api = new GET_PreviewsSpaceIdAPI(spaceId);

            // A failed preview returns null instead of throwing, so callers must handle null.
            if (await api.ExecuteAsync().ConfigureAwait(true)) return api.BitmapImage;

            return null;
        }
    }
}
