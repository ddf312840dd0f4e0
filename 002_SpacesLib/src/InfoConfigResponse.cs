/*
 * Mirrors the JSON of the config endpoint: nested objects for the web base URL, for the
 * recommended and minimum client versions with a URL, and for a Castle enabled flag.
 */
namespace SpacesLib
{
    public class InfoConfigResponse
    {
        public BaseUrl baseUrl { get; set; }
        public ClientVersion clientVersion { get; set; }
        public Castle castle { get; set; }
    }

    public class BaseUrl
    {
        public string web { get; set; }
    }

    public class Castle
    {
        public bool enabled { get; set; }
    }

    public class ClientVersion
    {
        public string recommended { get; set; }
        public string minimum { get; set; }
        public string url { get; set; }
    }

}
