/*
 * Declares WinInet constants, a proxy settings struct and the InternetSetOption import, so proxy
 * options can be set through native calls.
 */
using System;
using System.Runtime.InteropServices;

namespace SpacesLib.WindowsInterop
{
    /// <summary>
    /// Windows Interop WinInet API
    ///
    /// https://learn.microsoft.com/en-us/windows/win32/wininet/
    /// </summary>
    public static class WinInet
    {
        public const int INTERNET_OPEN_TYPE_PRECONFIG = 0;
        public const int INTERNET_OPEN_TYPE_PROXY = 3;
        public const int INTERNET_OPTION_PROXY = 38;

        /// <summary>
        /// Field order matches the native struct layout; both pointers refer to unmanaged strings.
        /// </summary>
        public struct INTERNET_PROXY_INFO
        {
            public int dwAccessType;
            public IntPtr proxy;
            public IntPtr proxyBypass;
        }

        /// <summary>
        /// SetLastError lets callers read Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int lpdwBufferLength);
    }
}
