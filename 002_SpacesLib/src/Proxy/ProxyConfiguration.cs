namespace SpacesLib.Proxy
{
    /// <summary>
    /// How the application reaches the service: through a proxy address, through a PAC script, or,
    /// with neither, through the system proxy.
    /// </summary>
    public class ProxyConfiguration
    {
        public bool UseDefaultCredentials { get; set; }
        public string Proxy { get; set; }
        public string PacFile { get; set; }
    }
}
