/*
 * Turns the result of a SAML sign-in into a session. LoginComplete copies the incoming token, auth
 * code, inlet type and user id onto this object. Login then tries the one-time-use token first and
 * falls back to an OAuth exchange of the auth code. The outcome is kept in IsLoggedIn, and a
 * failure is reported through the error callback given to the constructor.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// A SAML info data.
    /// </summary>
    public class SamlLogin : SamlLoginData
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(SamlLogin));

        private Action<string> _onLoginError;
        public SamlLogin(Action<string> onLoginError)
        {
            _onLoginError = onLoginError;
        }

       void Assign(SamlLoginData samlLoginData)
        {
            AuthCode = samlLoginData.AuthCode;
            InletType = samlLoginData.InletType;
            Token = samlLoginData.Token;
            UserId = samlLoginData.UserId;
        }

        public SamlLogin(SamlLoginData samlLoginData, Action<string> onLoginError) : this(onLoginError)
        {
            Assign(samlLoginData);
        }

        public bool IsLoggedIn { get; private set; }

        public async Task Login()
        {
            // Reset first so that a success from an earlier call does not survive a failed retry.
            IsLoggedIn = false;

            if (!string.IsNullOrEmpty(Token))
            {
                IsLoggedIn = await Session.BeginOneTimeUseTokenAsync(UserId, Token);
            }

            // The auth code is tried only if the token path was skipped or failed; it is sent with
            // a fixed provider name and null as the third argument.
            if (!IsLoggedIn && !string.IsNullOrEmpty(AuthCode))
            {
                IsLoggedIn = await Session.BeginOAuthAsync("melbelix", AuthCode, null, InletType);
            }
        }

        /// <summary>
        /// Login complete when web authentication has completed.
        /// </summary>
        /// <param name="sender">UserWindow that fired the login event.</param>
        /// <param name="e">Authncoe and UserId obtained from successful authentication.</param>
        public async Task LoginComplete(object sender, SamlLoginData e)
        {
            Assign(e);
            await Login();

            if (IsLoggedIn)
            {
                Logger.Info("Saml success");
            }
            else
            {
                if (this._onLoginError != null)
                {
                    _onLoginError("Sign in with corporate email failed.  Try again.");
                }
            }

             
        }


    }


}
