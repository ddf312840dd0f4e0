namespace SpacesLib.Models
{
    /// <summary>
    /// Error body of a failed send. errorMessage may itself hold a DailyShareErrorInfo as JSON.
    /// </summary>
    public class ShareError
    {
        public string errorMessage { get; set; }

        public class DailyShareErrorInfo
        {
            public string type { get; set; }
        }
    }
}
