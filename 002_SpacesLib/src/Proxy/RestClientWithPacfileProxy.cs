/*
 * Builds the IWebProxy that the service's REST client sends through. CreateWebProxy picks a
 * ConfiguredProxy when a proxy address or a PAC script is set, falls back to the system proxy
 * otherwise, and then adds the logged-on user's credentials if asked. ConfiguredProxy decides for
 * each request: a fixed address wins over the script; with only a script it asks
 * WinHttp.GetProxyForUrl, which opens a WinHTTP session, evaluates the script for that URL and
 * frees the strings WinHTTP returned.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using RestSharp;

namespace SpacesLib.Proxy
{
    /// <summary>
    /// A RestClient that goes through the configured proxy: a proxy address, a PAC script that
    /// each request's address is resolved through (WinHTTP's auto-proxy), or else the system proxy.
    /// </summary>
    public class RestClientWithPacfileProxy : RestClient
    {
        public RestClientWithPacfileProxy(string baseUrl, ProxyConfiguration proxyConfiguration) : base(baseUrl)
        {
            // The configuration is read only here, when the client is built, so later changes to
            // it do not reach this client.
            Proxy = CreateWebProxy(proxyConfiguration);
        }

        internal static IWebProxy CreateWebProxy(ProxyConfiguration proxyConfiguration)
        {
            IWebProxy proxy;
            // A null configuration counts as empty: both ?. tests come out false, so it gets the
            // system proxy and the credentials step below is skipped.
            if (!string.IsNullOrEmpty(proxyConfiguration?.Proxy) || !string.IsNullOrEmpty(proxyConfiguration?.PacFile))
            {
                // With both set, ConfiguredProxy uses the address and never consults the script.
                proxy = new ConfiguredProxy(proxyConfiguration.Proxy, proxyConfiguration.PacFile);
            }
            else
            {
                proxy = WebRequest.GetSystemWebProxy();
            }

            if (proxyConfiguration != null && proxyConfiguration.UseDefaultCredentials)
            {
                // This applies to either kind of proxy, so the system proxy also authenticates as
                // the logged-on user.
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }
            return proxy;
        }

        /// <summary>
        /// Sends every request, local ones included, through the proxy address; without one,
        /// resolves each address through the PAC script with WinHTTP, and where that finds no
        /// proxy the request goes direct.
        /// </summary>
        private class ConfiguredProxy : IWebProxy
        {
            private readonly string address;
            private readonly string pacFile;

            public ConfiguredProxy(string address, string pacFile)
            {
                this.address = address;
                this.pacFile = pacFile;
            }

            public ICredentials Credentials { get; set; }

            public Uri GetProxy(Uri destination)
            {
                string proxy = string.IsNullOrEmpty(address) ? WinHttp.GetProxyForUrl(pacFile, destination.AbsoluteUri) : address;
                if (string.IsNullOrEmpty(proxy))
                {
                    // Handing back the destination itself means "go direct"; IsBypassed depends on
                    // this.
                    return destination;
                }
                // A PAC script may name several proxies ("a:8080;b:8080"); the first is taken.
                proxy = proxy.Split(new[] { ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];
                return new Uri(proxy.Contains("://") ? proxy : "http://" + proxy);
            }

            public bool IsBypassed(Uri host)
            {
                // True exactly when GetProxy returned the destination, that is, when neither the
                // address nor the script gave a proxy.
                return GetProxy(host) == host;
            }
        }

        /// <summary>
        /// The WinHTTP and kernel32 calls needed to run a PAC script for one URL.
        /// </summary>
        private static class WinHttp
        {
            private const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
            private const int WINHTTP_AUTOPROXY_CONFIG_URL = 2;

            [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
            private struct WINHTTP_AUTOPROXY_OPTIONS
            {
                public int dwFlags;
                public int dwAutoDetectFlags;
                public string lpszAutoConfigUrl;
                public IntPtr lpvReserved;
                public int dwReserved;
                public bool fAutoLogonIfChallenged;
            }

            [StructLayout(LayoutKind.Sequential)]
            private struct WINHTTP_PROXY_INFO
            {
                public int dwAccessType;
                public IntPtr lpszProxy;
                public IntPtr lpszProxyBypass;
            }

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern IntPtr WinHttpOpen(string pszAgentW, int dwAccessType, string pszProxyW, string pszProxyBypassW, int dwFlags);

            [DllImport("winhttp.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern bool WinHttpGetProxyForUrl(IntPtr hSession, string lpcwszUrl, ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions, out WINHTTP_PROXY_INFO pProxyInfo);

            [DllImport("winhttp.dll", SetLastError = true)]
            private static extern bool WinHttpCloseHandle(IntPtr hInternet);

            [DllImport("kernel32.dll")]
            private static extern IntPtr GlobalFree(IntPtr hMem);

            /// <summary>
            /// The proxy list that the PAC script gives for the address, or null for none.
            /// </summary>
            public static string GetProxyForUrl(string pacFile, string url)
            {
                // Off Windows NT the script is not evaluated, and the null makes the request go
                // direct.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    return null;
                }

                // The session has no proxy of its own, so the script itself is fetched directly.
                IntPtr session = WinHttpOpen(API.UserAgent, WINHTTP_ACCESS_TYPE_NO_PROXY, null, null, 0);
                try
                {
                    // The options name the script's URL instead of asking for auto-detection, and
                    // allow a login if the script's server asks for one.
                    var options = new WINHTTP_AUTOPROXY_OPTIONS
                    {
                        dwFlags = WINHTTP_AUTOPROXY_CONFIG_URL,
                        lpszAutoConfigUrl = pacFile,
                        fAutoLogonIfChallenged = true
                    };
                    // Any failure to fetch or run the script gives null, and so a direct request.
                    if (!WinHttpGetProxyForUrl(session, url, ref options, out WINHTTP_PROXY_INFO info))
                    {
                        return null;
                    }
                    // The caller owns both returned strings, so each one that is set is freed once
                    // it has been copied.
                    string proxy = Marshal.PtrToStringUni(info.lpszProxy);
                    if (info.lpszProxy != IntPtr.Zero) GlobalFree(info.lpszProxy);
                    if (info.lpszProxyBypass != IntPtr.Zero) GlobalFree(info.lpszProxyBypass);
                    return proxy;
                }
                finally
                {
                    // The session is closed on every path, the early null return included.
                    WinHttpCloseHandle(session);
                }
            }
        }
    }
}
