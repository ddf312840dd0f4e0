/*
 * Shows a provider's sign-in page in a hosted WinForms WebBrowser and captures the authorization
 * code when the browser reaches the provider's redirect address. AuthCode stays null if the window
 * closes any other way, or if the redirect carries no code.
 */
using log4net;
using System;
using System.Windows;
using System.Windows.Forms;

namespace SpacesLib
{
    public partial class OAuthWindow : Window
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(OAuthWindow));

        /// <summary>
        /// Raises Closing when a parent-notify message has a WParam equal to WM_DESTROY, which the
        /// window treats as the page closing. Other parent notifications go straight to DefWndProc
        /// and bypass the browser's own handling.
        /// </summary>
        public class ClosableWebBrowser : WebBrowser
        {
            public delegate void ClosingEventHandler(Object sender, EventArgs e);
            public event ClosingEventHandler Closing;
            private const int WM_PARENTNOTIFY = 0x210;
            private const int WM_DESTROY = 0x0002;

            protected override void WndProc(ref System.Windows.Forms.Message m)
            {
                if (m.Msg == WM_PARENTNOTIFY)
                {
                    if (!this.DesignMode)
                    {
                        if (m.WParam.ToInt32() == WM_DESTROY)
                            Closing(this, EventArgs.Empty);
                    }
                    DefWndProc(ref m);
                }
                else
                {
                    base.WndProc(ref m);
                }
            }
        }

        private ClosableWebBrowser browser;
        private OAuthProvider provider;

        public string AuthCode { get; private set; }

        public OAuthWindow(OAuthProvider provider)
        {
            this.provider = provider;

            InitializeComponent();

            browser = new ClosableWebBrowser();
            browser.ScriptErrorsSuppressed = true;
            browser.Navigated += browser_Navigated;
            browser.Closing += browser_Closing;
            this.winFormsHost.Child = browser;
            // Starts at the provider's AuthUrl with extra request headers, passed as one string
            // with lines separated by CRLF.
            browser.Navigate(provider.AuthUrl, null, null, "Source-Application: HTNativeWebView\r\nUser-Agent: Mozilla/5.0 (Windows NT 6.1; WOW64; Trident/7.0; rv:11.0) like Gecko");

        }

        void browser_Navigated(object sender, WebBrowserNavigatedEventArgs e)
        {
            Logger.DebugFormat("OAuthWindow browsed to \"{0}\".", e.Url);

            // Only the host and path are compared, so any query on the redirect address still
            // matches.
            if (e.Url.Host == this.provider.RedirectUrl.Host &&
                e.Url.AbsolutePath == this.provider.RedirectUrl.AbsolutePath)
            {
                if (!String.IsNullOrEmpty(e.Url.Query))
                {
                    // Substring(1) drops the leading '?' before the query is split on '&'.
                    string[] parameters = e.Url.Query.Substring(1).Split(new char[] { '&' });
                    foreach (String parameter in parameters)
                    {
                        // Keeps the text after the first '='. A later "code" parameter
                        // overwrites an earlier one.
                        if (parameter.StartsWith("code="))
                        {
                            this.AuthCode = parameter.Split(new char[] { '=' }, 2)[1];
                        }
                    }
                }
                // Closes even when no code was found, which leaves AuthCode null.
                this.Close();
            }
        }

        void browser_Closing(object sender, EventArgs e)
        {
            this.Close();
        }

    }
}
