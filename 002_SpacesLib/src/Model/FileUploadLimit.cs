namespace SpacesLib.Model
{
    /// <summary>
    /// Error body of a refused upload chunk. errorMessage holds a FileSize as JSON.
    /// </summary>
    public class FileUploadLimit
    {
        public string errorMessage { get; set; }

        public class FileSize
        {
            public string type { get; set; }
            /// <summary>
            /// In bytes.
            /// </summary>
            public string fileSizeLimit { get; set; }
        }
    }
}
