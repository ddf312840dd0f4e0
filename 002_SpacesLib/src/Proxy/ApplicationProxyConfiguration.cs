/*
 * Keeps the application's proxy settings in one static field and applies them process-wide for a
 * while. SetGlobalProxyTemporarily swaps the default web proxy for one built from the settings and
 * returns the old one. When a proxy address is set, it also hands that address to WinInet.
 * ResetGlobalProxyTemporarily takes that returned object and puts both back. SetInternetProxy
 * copies the WinInet proxy structure into unmanaged memory for the native call and frees it
 * afterwards.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using SpacesLib.WindowsInterop;

namespace SpacesLib.Proxy
{
    /// <summary>
    /// The proxy configuration of the whole application, handed to each REST client.
    /// </summary>
    public static class ApplicationProxyConfiguration
    {
        private static ProxyConfiguration configuration = new ProxyConfiguration();

        public static void SetConfiguration(ProxyConfiguration proxyConfiguration)
        {
            // A null argument falls back to an empty configuration, so Get never returns null.
            configuration = proxyConfiguration ?? new ProxyConfiguration();
        }

        public static ProxyConfiguration Get()
        {
            return configuration;
        }

        /// <summary>
        /// Puts the application's proxy in the process-wide proxy, and a proxy address in the
        /// in-process browser's settings, and returns the proxy that was there.
        /// </summary>
        public static object SetGlobalProxyTemporarily()
        {
            object original = WebRequest.DefaultWebProxy;
            WebRequest.DefaultWebProxy = RestClientWithPacfileProxy.CreateWebProxy(configuration);
            // Only a proxy address goes to WinInet; a configuration with just a PAC file, or with
            // nothing, leaves WinInet alone.
            if (!string.IsNullOrEmpty(configuration.Proxy))
            {
                SetInternetProxy(WinInet.INTERNET_OPEN_TYPE_PROXY, configuration.Proxy);
            }
            return original;
        }

        /// <summary>
        /// Puts back the proxy that SetGlobalProxyTemporarily returned.
        /// </summary>
        public static void ResetGlobalProxyTemporarily(object originalGlobalProxy)
        {
            WebRequest.DefaultWebProxy = (IWebProxy)originalGlobalProxy;
            if (!string.IsNullOrEmpty(configuration.Proxy))
            {
                // PRECONFIG with no address returns WinInet to the system's own proxy settings.
                SetInternetProxy(WinInet.INTERNET_OPEN_TYPE_PRECONFIG, null);
            }
        }

        private static void SetInternetProxy(int accessType, string proxy)
        {
            // On platforms other than Windows NT the native call is skipped.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return;
            }

            // Both strings are copied to unmanaged ANSI memory, which the finally block frees
            // along with the buffer.
            var info = new WinInet.INTERNET_PROXY_INFO
            {
                dwAccessType = accessType,
                proxy = Marshal.StringToHGlobalAnsi(proxy),
                proxyBypass = Marshal.StringToHGlobalAnsi("local")
            };
            int size = Marshal.SizeOf(info);
            IntPtr buffer = Marshal.AllocCoTaskMem(size);
            try
            {
                Marshal.StructureToPtr(info, buffer, true);
                // A zero handle applies the option to the whole process rather than one
                // connection.
                WinInet.InternetSetOption(IntPtr.Zero, WinInet.INTERNET_OPTION_PROXY, buffer, size);
            }
            finally
            {
                Marshal.FreeCoTaskMem(buffer);
                Marshal.FreeHGlobal(info.proxy);
                Marshal.FreeHGlobal(info.proxyBypass);
            }
        }
    }
}
