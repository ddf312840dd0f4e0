/*
 * Runs the sign-in dialog with three routes: email and password, Google OAuth, and enterprise
 * SAML. Each route sets DialogResult to true on success, which closes the dialog. The password
 * route loads a token page in the embedded web view, reads a token from the path that page ends
 * on, and passes it to Session.BeginNativeAsync. When Session.IsCastleEnabled is false,
 * DEFAULT_CASTLE_TOKEN is sent instead. OnContentRendered has to set up the web view before any
 * token can be read. Every route begins with HideErrorLabels and reports most failures in its own
 * error label.
 */
using log4net;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using RestSharp.Extensions;
using SpacesLib.Models;
using SpacesLib.Proxy;
using SpacesLib.Security;
using SpacesLib.Utilities;
using SpacesLib.WindowsInterop;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;

namespace SpacesLib
{
    public partial class LoginWindow : Window
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(LoginWindow));

        private const int WINDOW_HEIGHT = 600;
        private const int STACK_PARENT_HEIGHT = 538;
        private const int STACK_PARENT_HEIGHT_2FA = 562;
        private const int TEXT_SIZE_2FA = 18;
        private const int WINDOW_WIDTH = 500;
        private const int BUTTON_HEIGHT = 44;
        /// <summary>
        /// Sent as the request token when Session.IsCastleEnabled is false, in place of a token
        /// read from the page.
        /// </summary>
        private const string DEFAULT_CASTLE_TOKEN = "default";
        /// <summary>
        /// Script run in the token page. It removes "/cgrt" and then the first "/" from the current
        /// path, so a page ending at "/cgrt/abc" yields "abc", while a page still at "/cgrt" yields
        /// an empty string.
        /// </summary>
        private const string CASTLE_TOKEN_METHOD = "window.location.pathname.replace('/cgrt', '').replace('/', '')";
        /// <summary>
        /// Token page address, loaded by both OnContentRendered and the sign-in click. The click
        /// handler only accepts a completed navigation whose path starts with "/cgrt".
        /// </summary>
        private string castleTokenUrl = Session.WebUrl + "/cgrt";

        public string DefaultEmail { get { return txtEmail.Text; } set { txtEmail.Text = value; } }

        public LoginWindow()
        {
            InitializeComponent();
            Height = WINDOW_HEIGHT;
            Width = WINDOW_WIDTH;
            Title.Width = 309;
            Title.Height = 80;
            // The shown version drops the last component of the assembly's file version, so a file
            // version "a.b.c.d" is shown as "CE a.b.c".
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
            string version = fileVersionInfo.FileVersion.Substring(0, fileVersionInfo.FileVersion.LastIndexOf('.'));
            Version.Text = "CE " + version;

            btnSignInNative.Height = BUTTON_HEIGHT;
            btnSignInNative.FontSize = 20;
            imgGoogleSignIn.Height = BUTTON_HEIGHT;
            imgGoogleSignIn.Width = 57;
            btnSignInGoogle.Width = WINDOW_WIDTH / 2;
            btnSignInGoogle.Height = BUTTON_HEIGHT;
            txtGoogleSignIn.Height = 25;
            txtGoogleSignIn.Width = 480;
            btnSAML.Height = 34;
            btnSAML.Width = 299;
            txbEmailWatermark.FontSize = 26;
            txbPasswordWatermark.FontSize = 26;
        }

        /// <summary>
        /// Clears and collapses every error message, including the too-many-requests notice, and
        /// restores the panel height that showTwoFactorAuthenticationError enlarges. Each sign-in
        /// route calls it first, so only the current attempt's error is visible.
        /// </summary>
        private void HideErrorLabels()
        {
            lblErrorOAuth.Text = "";
            lblErrorOAuth.Visibility = System.Windows.Visibility.Collapsed;
            lblErrorNative.Text = "";
            lblErrorNative.Visibility = System.Windows.Visibility.Collapsed;
            lblErrorSAML.Text = "";
            lblErrorSAML.Visibility = System.Windows.Visibility.Collapsed;
            twoFactorAuthenticationError.Text = "";
            twoFactorAuthenticationError.Visibility = System.Windows.Visibility.Collapsed;
            showTooManyRequestErrorMessage.Visibility = System.Windows.Visibility.Collapsed;
            StackPanelParent.Height = STACK_PARENT_HEIGHT;
        }

        private void ShowOAuthError(string errorMessage)
        {
            lblErrorOAuth.Text = errorMessage;
            lblErrorOAuth.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShowNativeError(string errorMessage)
        {
            lblErrorNative.Text = errorMessage;
            lblErrorNative.Visibility = System.Windows.Visibility.Visible;
        }

        private void ShowSAMLError(string errorMessage)
        {
            lblErrorSAML.Text = errorMessage;
            lblErrorSAML.Visibility = System.Windows.Visibility.Visible;
        }

        private void showTooManyRequestError()
        {
            showTooManyRequestErrorMessage.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>
        /// Grows the panel from 538 to 562 so the longer message fits. The message asks the user to
        /// turn two-factor off on the web app, because this dialog has no second-factor step.
        /// </summary>
        private void showTwoFactorAuthenticationError()
        {
            twoFactorAuthenticationError.Text = "Please disable Two-Factor Authentication on Melbelix web application to log in.";
            twoFactorAuthenticationError.FontSize = TEXT_SIZE_2FA;
            twoFactorAuthenticationError.Visibility = System.Windows.Visibility.Visible;
            StackPanelParent.Height = STACK_PARENT_HEIGHT_2FA;
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (String.IsNullOrEmpty(txtEmail.Text))
            {
                txbEmailWatermark.Visibility = Visibility.Visible;
            }
            else
            {
                txtEmail.FontSize = 22;
                txbEmailWatermark.Visibility = Visibility.Hidden;
            }
        }

        private void txtPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(txtPassword.Password))
            {
                txbPasswordWatermark.Visibility = Visibility.Visible;
            }
            else
            {
                txtPassword.FontSize = 22;
                txbPasswordWatermark.Visibility = Visibility.Hidden;
            }
        }

        private void NavigateToUrl(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(e.Uri.ToString());
        }

        /// <summary>
        /// Checks that both fields are filled, reloads the token page, disables the clicked button
        /// and then signs in. The button is enabled again by Login, or by GetCastleTokenAndLogin
        /// when no token is found.
        /// </summary>
        private async void btnSignInNative_Click(object sender, RoutedEventArgs e)
        {
            HideErrorLabels();

            string email = txtEmail.Text;

            if (email.Length == 0)
            {
                ShowNativeError("Enter your email above.");
                return;
            }

            string password = txtPassword.Password;

            if (password.Length == 0)
            {
                ShowNativeError("Enter your password above.");
                return;
            }

            // The token is read only once the token page's own navigation has completed, so the
            // script sees neither the blank page nor the token page of an earlier attempt.
            var tokenPageLoaded = new TaskCompletionSource<bool>();
            ulong? tokenNavigationId = null;
            // Records the id of the latest navigation to a path under "/cgrt", so the completion
            // handler can ignore the blank page and any other load.
            EventHandler<CoreWebView2NavigationStartingEventArgs> tokenPageStarting = (s, args) =>
            {
                if (new Uri(args.Uri).AbsolutePath.StartsWith("/cgrt")) tokenNavigationId = args.NavigationId;
            };
            EventHandler<CoreWebView2NavigationCompletedEventArgs> tokenPageCompleted = null;
            // Declared before it is assigned so the lambda can unsubscribe itself. Once the token
            // page completes, both handlers are detached and the task resolves with whether the
            // load succeeded.
            tokenPageCompleted = (s, args) =>
            {
                if (args.NavigationId != tokenNavigationId) return;
                webView.NavigationStarting -= tokenPageStarting;
                webView.NavigationCompleted -= tokenPageCompleted;
                tokenPageLoaded.TrySetResult(args.IsSuccess);
            };
            webView.NavigationStarting += tokenPageStarting;
            webView.NavigationCompleted += tokenPageCompleted;

            // Setting Source to about:blank first makes the next assignment differ from the
            // current value, so the token page loads again even if it was already showing.
            webView.Source = new Uri("about:blank");
            webView.Source = new Uri(castleTokenUrl);

            Button button = (Button)sender;
            button.IsEnabled = false;

            if (Session.IsCastleEnabled)
            {
                // A web view that never came up loads no page, so that is not waited for.
                if (webView.CoreWebView2 != null) await tokenPageLoaded.Task;
                // Passes an attempt count of 0, which allows five token reads.
                await GetCastleTokenAndLogin(email, password, 0, sender);
            }
            else
            {
                await Login(email, password, DEFAULT_CASTLE_TOKEN, sender);
            }
        }

        private void btnSignInGoogle_Click(object sender, RoutedEventArgs e)
        {
            HideErrorLabels();
            // DoOAuthLoginAsync is async void, so this handler returns at once and any error
            // appears only in the log or in the OAuth error label.
            DoOAuthLoginAsync("google");
        }

        /// <summary>
        /// Looks up the provider, runs the GoogleOauth browser step whatever providerName was, and
        /// exchanges the returned code and redirect URL for a session under provider.Name. An empty
        /// code ends the method without a message, and an exception from any step is logged but not
        /// shown.
        /// </summary>
        private async void DoOAuthLoginAsync(string providerName)
        {
            try
            {
                Logger.Debug("Getting OAuth Provider [" + providerName + "]...");

                var provider = await OAuthProvider.GetOAuthProviderAsync(providerName);
                if (provider != null)
                {
                    Logger.Debug(string.Format("Launching OAuth Window... [{0}]", provider));

                    GoogleOauth googleLogin = new GoogleOauth();
                    Action bringToForeground = () => this.Activate();
                    GoogleOauth.GoogleOauthData googleOauthLoginData = await googleLogin.Action(bringToForeground);
                    if (!string.IsNullOrEmpty(googleOauthLoginData.Code))
                    {
                        // The wait cursor covers only the session call, and the finally restores
                        // the previous cursor even if that call throws.
                        var cursor = this.Cursor;
                        try
                        {
                            this.Cursor = Cursors.Wait;
                            if (await Session.BeginOAuthAsyncEx(provider.Name, googleOauthLoginData.Code, googleOauthLoginData.RedirectUrl))
                            {
                                this.DialogResult = true;
                            }
                            else
                            {
                                ShowOAuthError("Could not start session.");
                            }
                        }
                        finally
                        {
                            this.Cursor = cursor;
                        }
                    }
                }
                else
                {
                    ShowOAuthError("OAuth Provider info not available.");
                }
            }
            catch (Exception e)
            {
                Logger.Error("DoOAuthLoginAsync Error", e);
            }
        }

        /// <summary>
        /// When focus moves to the password box, the email is checked first. A SAML account opens
        /// the enterprise sign-in at once instead of waiting for a password.
        /// </summary>
        private async void txtPassword_GotFocus(object sender, RoutedEventArgs e)
        {
            bool validSaml = await IsValidSamlEmail();

            if (validSaml)
            {
                LaunchSamlLoginWindow();
            }
        }

        private void btnSAML_Click(object sender, RoutedEventArgs e)
        {
            HideErrorLabels();
            LaunchSamlLoginWindow();
        }

        /// <summary>
        /// Returns true only when the email is non-empty, passes EmailHelper.IsValid and is
        /// reported by the server as a valid SAML address. Emails that fail the local check are
        /// never sent to the server, and errors from the server call propagate out of
        /// User.GetIsEmailValidSaml.
        /// </summary>
        private async Task<bool> IsValidSamlEmail()
        {
            HideErrorLabels();

            string email = txtEmail.Text;
            if (email.Length == 0)
                return false;

            bool validEmail = EmailHelper.IsValid(email);
            if (validEmail)
            {
                validEmail = await User.GetIsEmailValidSaml(email);
            }

            if (!validEmail)
            {
                return false;
            }

            return true;
        }

        private void LaunchSamlLoginWindow()
        {
            AuthenticationHelper.EnterpriseLogin(SamlLoginWindow_LoginComplete);
        }

        /// <summary>
        /// Its signature matches SamlLoginWindow.LoginComplete. It completes sign-in through
        /// SamlLogin and closes the dialog only if that reports IsLoggedIn.
        /// </summary>
        private async void SamlLoginWindow_LoginComplete(object sender, SamlLoginData e)
        {
            SamlLogin samlLogin = new SamlLogin(e, null);
            await samlLogin.Login();

            if (samlLogin.IsLoggedIn)
            {
                this.DialogResult = true;
            }
            else
            {
                ShowSAMLError("Sign in with corporate email failed. Try again.");
            }
        }

        /// <summary>
        /// Sets up the web view once the window has first rendered, pointing it at the token page.
        /// </summary>
        protected override async void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            WebViewHelper webViewHelper = new WebViewHelper(webView);

            await webViewHelper.InitEnvironment(false, castleTokenUrl);
        }

        /// <summary>
        /// Runs the token script up to five times in a row, counting on from attempts, and signs in
        /// with the first non-empty result. ExecuteScriptAsync returns the value as JSON, so
        /// "\"abc\"" becomes abc after RemoveSurroundingQuotes, and an empty string arrives as
        /// "\"\"" and ends up empty. Any exception is logged and rethrown to the click handler.
        /// </summary>
        private async Task GetCastleTokenAndLogin(string email, string password, int attempts, object sender)
        {
            bool userLoggedIn = false;

            try
            {
                string castleToken = null;

                Logger.DebugFormat("Attempts: {0}", attempts);

                while (attempts < 5)
                {
                    attempts++;
                    castleToken = await webView.CoreWebView2.ExecuteScriptAsync(CASTLE_TOKEN_METHOD);

                    castleToken = castleToken.RemoveSurroundingQuotes();

                    if (!String.IsNullOrEmpty(castleToken))
                    {
                        // Set before Login so that a sign-in the server rejects is reported by
                        // Login and not again by the no-token message below.
                        userLoggedIn = true;
                        await Login(email, password, castleToken, sender);

                        break;
                    }
                }

                // Five reads without a token end the attempt as a failed sign-in.
                if (!userLoggedIn)
                {
                    ShowNativeError("Sign in failed. Try again.");
                    ((Button)sender).IsEnabled = true;
                }

            }
            catch (Exception e)
            {

                Logger.ErrorFormat("CASTLE " + e);
                throw e;
            }
        }

        /// <summary>
        /// Closes the dialog on success and otherwise shows one message. Session.userBlocked is
        /// checked before Session.twoFactorEnabled, so a blocked account sees the too-many-requests
        /// notice. The button is re-enabled whenever BeginNativeAsync returns.
        /// </summary>
        private async Task Login(string email, string password, string requestToken, object sender)
        {
            if (await Session.BeginNativeAsync(email, password, requestToken))
            {
                DialogResult = true;
            }
            else if (Session.userBlocked)
            {
                showTooManyRequestError();
            }
            else if (Session.twoFactorEnabled)
            {
                showTwoFactorAuthenticationError();
            }
            else
            {
                ShowNativeError("Sign in failed. Try again.");
            }

            Button button = (Button)sender;
            button.IsEnabled = true;
        }
    }
}
