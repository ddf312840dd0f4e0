/*
 * Runs an enterprise sign-in in a web view dialog and hands the result to LoginComplete
 * subscribers. ShowSamlLoginWindow clears earlier data, swaps in a temporary global proxy and sets
 * the start address, all before ShowDialog, because OnContentRendered reads sourceUrl once the
 * window appears. When a web app page carries a user id and token in its path, or a code in its
 * query, the data is stored, further navigation is cancelled and the window closes. Unloading then
 * restores the proxy and raises LoginComplete.
 */
using log4net;
using Microsoft.Web.WebView2.Core;
using SpacesLib.Models;
using SpacesLib.Proxy;
using SpacesLib.Utilities;
using SpacesLib.WindowsInterop;
using System;
using System.Windows;

namespace SpacesLib
{
    public partial class SamlLoginWindow : Window
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(SamlLoginWindow));

        private const string UserAgent = "Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko";

        public event EventHandler<SamlLoginData> LoginComplete;

        /// <summary>
        /// Filled by the DOM handler and passed to LoginComplete on unload.
        /// </summary>
        SamlLoginData _samlLoginData = new SamlLoginData();
        bool completed;
        object _originalGlobalProxy;
        string sourceUrl;

        /// <summary>
        /// Stays hidden until ShowSamlLoginWindow shows it as a modal dialog.
        /// </summary>
        public SamlLoginWindow()
        {
            InitializeComponent();
            this.Hide();
        }

        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            WebViewHelper webViewHelper = new WebViewHelper(webView);

            // Attached before the wait, so a window closed while the environment is still being
            // set up restores the proxy and reports too.
            webView.Unloaded += WebView_Unloaded;

            await webViewHelper.InitEnvironment(true, sourceUrl);

            webView.CoreWebView2.DOMContentLoaded += CoreWebView2_DOMContentLoaded;
            webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
        }

        public void ShowSamlLoginWindow(string url)
        {
            _samlLoginData.Clear();
            _originalGlobalProxy = ApplicationProxyConfiguration.SetGlobalProxyTemporarily();
            sourceUrl = url;
            this.ShowDialog();
        }

        private void CoreWebView2_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            Logger.Debug("SamlLoginWindow navigating to \"" + e.Uri + "\".");

            // Passes UserAgent to the UrlMon session options at the start of each navigation.
            UrlMon.UrlMkSetSessionOption(268435458, null, 0, 0);
            UrlMon.UrlMkSetSessionOption(268435457, UserAgent, UserAgent.Length, 0);

            if (completed)
            {
                Logger.Info("Cancelling Further Navigation");
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Runs when the web view unloads, whether or not sign-in finished, so subscribers also
        /// receive the data when the user closed the window early. Nulling the saved proxy keeps it
        /// from being restored twice.
        /// </summary>
        private void WebView_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_originalGlobalProxy != null)
            {
                ApplicationProxyConfiguration.ResetGlobalProxyTemporarily(_originalGlobalProxy);
                _originalGlobalProxy = null;
            }

            if (LoginComplete != null)
                LoginComplete(this, _samlLoginData);
        }

        private void CoreWebView2_DOMContentLoaded(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            Uri url = webView.Source;

            Logger.Info("SAML Window Navigated to " + url);

            // Credentials are taken only from the web app's own pages, where the sign-on started,
            // not from any other site visited on the way.
            bool atWebApp = Uri.Compare(url, new Uri(sourceUrl), UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

            if (atWebApp && url.AbsolutePath.StartsWith("/secure-forward/"))
            {
                // "/secure-forward/" is 16 characters long, so "/secure-forward/abc/def/ghi" gives
                // UserId "abc" and Token "def/ghi". The split keeps any later slashes in the
                // token.
                string[] parts = url.AbsolutePath.Substring(16).Split(new char[] { '/' }, 2);
                _samlLoginData.UserId = parts[0];
                _samlLoginData.Token = parts[1];
                completed = true;
                // Stops the current load before closing, and the completed flag cancels any
                // navigation that starts afterwards.
                webView.Stop();
                this.Close();
            }
            else if (atWebApp && url.AbsolutePath.StartsWith("/oauth/melbelix") && !String.IsNullOrEmpty(url.Query))
            {
                // Values are unescaped here and escaped again by the API call that sends them.
                string[] parameters = url.Query.Substring(1).Split(new char[] { '&' });
                foreach (String parameter in parameters)
                {
                    if (parameter.StartsWith("code="))
                    {
                        _samlLoginData.AuthCode = Uri.UnescapeDataString(parameter.Split(new char[] { '=' }, 2)[1]);
                    }
                    if (parameter.StartsWith("inletType="))
                    {
                        _samlLoginData.InletType = Uri.UnescapeDataString(parameter.Split(new char[] { '=' }, 2)[1]);
                    }
                }

                completed = true;
                this.Close();
            }
        }
    }
}
