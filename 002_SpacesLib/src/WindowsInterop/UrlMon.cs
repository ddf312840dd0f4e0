using System.Runtime.InteropServices;

namespace SpacesLib.WindowsInterop
{
    /// <summary>
    /// Windows Interop UrlMon API
    ///
    /// https://learn.microsoft.com/en-us/previous-versions/windows/internet-explorer/ie-developer/platform-apis/ms775125(v=vs.85)
    /// </summary>
    public static class UrlMon
    {
        /// <summary>
        /// Sets a session option of the in-process browser, for example the user agent
        /// (URLMON_OPTION_USERAGENT, 0x10000001). Returns an HRESULT.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        public static extern int UrlMkSetSessionOption(int dwOption, string pBuffer, int dwBufferLength, int dwReserved);
    }
}
