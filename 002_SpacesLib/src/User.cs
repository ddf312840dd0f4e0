/*
 * Holds an account's profile fields and offers static lookups of SAML settings for an email
 * address.
 */
using log4net;
using System;
using System.Threading.Tasks;

namespace SpacesLib
{
    /// <summary>
    /// Plain settable properties with a public parameterless constructor, so the class can be
    /// filled one property at a time.
    /// </summary>
    public class User
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(User));

        public string Id { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
        public string InletType { get; set; }
        public string AuthType { get; set; }
        public bool Native { get; set; }
        public bool Verified { get; set; }
        public string PictureUrl { get; set; }

        public User()
        {
        }

        /// <summary>
        /// Each static lookup follows the same shape. It logs, awaits one resource call, and on
        /// failure logs and throws a new Exception that names the email and keeps the original as
        /// the inner exception.
        /// </summary>
        public static async Task<Uri> GetSamlUri(string email)
        {
            Logger.Debug("Getting SAML URI...");

            try
            {
                return await SamlResource.GetUriForEmail(email);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to get SAML URI for \"{0}\".", email);
                Logger.Error(msg, ex);
                throw new Exception(msg, ex);
            }

        }

        public static async Task<bool> GetIsEmailSaml(string email)
        {
            Logger.Debug("Getting IsEmailSAML...");

            try
            {
                return await AuthResource.IsEmailSaml(email);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to get IsEmailSAML for \"{0}\".", email);
                Logger.Error(msg, ex);
                throw new Exception(msg, ex);
            }
        }

        /// <summary>
        /// Called from LoginWindow.IsValidSamlEmail, and only after the local email format check
        /// has passed.
        /// </summary>
        public static async Task<bool> GetIsEmailValidSaml(string email)
        {
            Logger.Debug("Getting IsEmailValidSaml");
            try
            {
                return await AuthResource.IsEmailValidSaml(email);
            }
            catch (Exception ex)
            {
                string msg = string.Format("Failed to get IsEmailValidSaml for  \"{0}\".", email);
                Logger.Error(msg, ex);
                throw new Exception(msg, ex);
            }
        }

        public override string ToString()
        {
            // Leaves out PictureUrl, InletType and the Native and Verified flags.
            return string.Format("Email=\"{0}\", Id=\"{1}\", name=\"{2}\", authtype=\"{3}\"", Email, Id, Name, AuthType);
        }
    }

}
