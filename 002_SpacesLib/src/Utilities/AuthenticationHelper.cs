/*
 * Runs one of two login flows: a modal standard login window whose callback fires only if Session
 * reports a logged-in user once it closes, or an enterprise SAML window that opens the web app's
 * logout-redirect URL and reports through the caller's LoginComplete handler.
 */
using log4net;
using System;
using System.Web;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// AuthenticationHelper provides helper methods for login.
    /// </summary>
    public static class AuthenticationHelper
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(AuthenticationHelper));

        private static void StandardLogin(string defaultEmail, Action<string> standardLoginComplete)
        {
            var loginWindow = new LoginWindow();

            loginWindow.DefaultEmail = defaultEmail;
            loginWindow.ShowDialog();

            // The callback gets the email read back from the window after ShowDialog returns, not
            // the defaultEmail argument.
            if (Session.IsUserLoggedIn)
            {
                standardLoginComplete(loginWindow.DefaultEmail);
            }
        }

        private static SamlLoginWindow _samlLoginWindow = null;

        public static void EnterpriseLogin(EventHandler<SamlLoginData> enterpriseLoginComplete)
        {
            string webAppRedirectPath = "/corp-login";

            if (_samlLoginWindow != null)
            {
                return;
            }

            try
            {
                Logger.Debug("Launching SAML Window.");

                _samlLoginWindow = new SamlLoginWindow();
                _samlLoginWindow.LoginComplete += enterpriseLoginComplete;

                // UrlEncode turns the path into %2fcorp-login, so the URL is the web base URL
                // followed by /logout-redirect?redirectUrl=%2fcorp-login.
                var SamlLoginUrl = Environments.WebUrl + "/logout-redirect?redirectUrl=" + HttpUtility.UrlEncode(webAppRedirectPath);

                Logger.DebugFormat("Corp SSO URL = {0}", SamlLoginUrl);
                _samlLoginWindow.ShowSamlLoginWindow(SamlLoginUrl);
            }
            finally
            {
                // The field is cleared even if showing the window throws, so the guard above only
                // turns away calls made while ShowSamlLoginWindow is still running.
                _samlLoginWindow = null;
            }
        }

        public static void Login(string defaultEmail, Action<string> onStandardLogin, EventHandler<SamlLoginData> enterpriseLoginComplete, bool isEnterpriseOnly = false)
        {
            if (isEnterpriseOnly)
            {
                EnterpriseLogin(enterpriseLoginComplete);
            }
            else
            {
                StandardLogin(defaultEmail, onStandardLogin);
            }
        }
    }
}
