using System;

namespace SpacesLib
{
    /// <summary>
    /// What the corporate sign-on window captured: a one-time token for a user, or an auth code.
    /// </summary>
    public class SamlLoginData : EventArgs
    {
        public string AuthCode { get; set; }
        public string InletType { get; set; }
        public string Token { get; set; }
        public string UserId { get; set; }

        public void Clear()
        {
            AuthCode = InletType = Token = UserId = null;
        }
    }
}
