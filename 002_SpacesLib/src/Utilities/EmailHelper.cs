using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Diagnostics;
using log4net;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// E-mail address checks and opening the support page.
    /// </summary>
    public static class EmailHelper
    {
        static readonly ILog Logger = LogManager.GetLogger(typeof(EmailHelper));

        // following expression taken from http://msdn.microsoft.com/en-us/library/01escwtf(v=vs.110).aspx
        private const string validEmailAddressRegEx = @"^(?("")(""[^""]+?""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9]{2,17}))$";

        /// <summary>
        /// Test string is valid email address.
        /// </summary>
        /// <param name="emailAddress">Email address getString format &lt;account&gt;@&lt;domain&gt;.  Surround getString brackets to ignore &lt;, &gt; and &lt;,&gt;.</param>
        /// <returns>True if match successful, otherwise returns false.</returns>
        public static bool IsValid(string emailAddress)
        {
            // equivalent to:
            //    Account          @      Local part        Dot     Top level domain
            //  '[0-9a-z]'       '@'   ('[0-9a-z]+')      '\.'     '[a-z0-9]{2,17}'
            // '[-!#\$%&'\*\+/=\?\^`\{\}\|~\w]'   '\.'

            if (String.IsNullOrEmpty(emailAddress))
            {
                return false;
            }

            try
            {
                // Converts the domain after the "@" to its ASCII form before the pattern check.
                // IdnMapping throws for a domain it cannot convert, and the catch below turns that
                // into false.
                emailAddress = Regex.Replace(emailAddress, @"(@)(.+)$", new MatchEvaluator(DomainMapper));
            }
            catch (Exception ex)
            {
                Logger.DebugFormat("Email address \"{0}\" is invalid : {1}", emailAddress, ex.Message);
                return false;
            }

            // IgnoreCase lets the pattern's lower-case classes also match upper-case letters.
            return Regex.IsMatch(emailAddress, validEmailAddressRegEx, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Errors from starting the browser are rethrown with a user-facing message, so callers can
        /// show it directly.
        /// </summary>
        public static void ContactSupport(string appName, String additionalInfo = "")
        {
            try
            {

                System.Diagnostics.Process.Start("https://melbelix.zendesk.com/hc/en-us/requests/new");

            }
            catch (Exception e)
            {
                throw new Exception("Unable to open the support page from application, please use web application to Contact Support.", e);
            }
        }

        /// <summary>
        /// Group 1 is the "@" and group 2 is everything after it. Both are returned joined, with
        /// only the domain converted.
        /// </summary>
        private static string DomainMapper(Match match)
        {
            // IdnMapping class with default property values.
            string domainName = match.Groups[2].Value;
            IdnMapping idn = new IdnMapping();

            domainName = idn.GetAscii(domainName);

            return match.Groups[1].Value + domainName;
        }

    }
}
