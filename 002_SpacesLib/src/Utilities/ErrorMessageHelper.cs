/*
 * Holds the user-facing error and update texts shown by the application, plus a few upper-case
 * underscore tokens. Most are constants, but the update prompts are static fields built at type
 * initialization from an application name chosen by whether API.UserAgent contains "Outlook".
 */
using System;

namespace SpacesLib.Utilities
{
    /// <summary>
    /// An error message helper for error strings.
    /// </summary>
    public class ErrorMessageHelper
    {
        private const string OUTLOOK = "'Melbelix for Outlook'";
        private const string EXPRESS = "'Melbelix Express'";

        public const string ERROR_SENDING_DRAFT  = "Error Sending Draft";
        public const string ERROR_SENDING_FILES = "Error Sending Files";
        public const string ERROR_BURST_QUOTA_EXCEEDED = "BURST_EMAIL_QUOTA_EXCEEDED";
        public const string ERROR_DAILY_SHARE_QUOTA_EXCEEDED = "EMAIL_QUOTA_EXCEEDED_REPEATEDLY";
        public const string ERROR_UPLOAD_LIMIT_EXCEEDED = "Upload size exceeds maximum";
        public const string ERROR_SEND_WITHOUT_LOGIN = "To send files using Melbelix Add-in, you need to login via the Melbelix tab.";
        public const string ERROR_FILE_UPLOAD_EXCEEDED = "FILE_SIZE_EXCEEDED";
        public const string ERROR_TECHNICAL_ISSUE = "Melbelix Express is experiencing a technical issue and we are working on fixing it. Please try opening the application later.";
        public const string ERROR_FORBIDDEN = "Request is not authorized";
        public const string ERROR_CORP_LOGIN = "Sign in with corporate email failed. Try again.";
        public const string EXCEPTION_BURST_DAILY_EXCEEDED = "Sorry, you've exceeded your daily send recipient limit."
                                                              + "\nYour files have NOT been sent. Please try your send again later.";
        
        /// <summary>
        /// Each requirement starts on its own line after \n, led by a bullet character.
        /// </summary>
        public const string EXCEPTION_ACCESS_CODE = "Please make sure your access code includes at least:"
                                                        + "\n• A number (0-9)"
                                                        + "\n• An upper case"
                                                        + "\n• A lower case"
                                                        + "\n• A special character($,*,@,#...etc.)"
                                                        + "\n• 8 characters";

        /// <summary>
        /// Starts null and is a writable public field, so any reader must allow for null until
        /// other code assigns it.
        /// </summary>
        public static String EXCEPTION_UPLOAD = null;

        /// <summary>
        /// Static initializers run in textual order, so this must stay above FORCE_UPDATE and
        /// RECOMMENDED_UPDATE; if it were moved below them it would still be null when they are
        /// built, and the name would drop out of both texts. Reading a const does not run this
        /// initializer, but reading any of these static fields does, and an exception from
        /// API.UserAgent would then surface as a TypeInitializationException.
        /// </summary>
        private static String applicationName = API.UserAgent.Contains("Outlook") ? OUTLOOK : EXPRESS;

        public static string FORCE_UPDATE = applicationName
            + " needs to be updated to the newest version to proceed. Follow the instructions below:"
            + "\n\n1. Open Control Panel, search for " + applicationName + " and uninstall"
            + "\n\n2. Click 'OK' to start the download"
            + "\n\n3. Once the download is complete, open the file and install it";

        public static string RECOMMENDED_UPDATE = "A new version of " + applicationName + " is available for download. Follow the instructions below:"
            + "\n\n1. Open Control Panel, search for " + applicationName + " and uninstall"
            + "\n\n2. Click 'OK' to start the download"
            + "\n\n3. Once the download is complete, open the file and install it";

        /// <summary>
        /// The non-breaking spaces keep the first part of the sentence from being split across
        /// lines wherever the text is wrapped at spaces.
        /// </summary>
        public const string ERROR_BAD_STANDING =
            "Your\u00A0Business\u00A0plan\u00A0subscription\u00A0has\u00A0expired.\u00A0Click\u00A0\"Yes\"\u00A0and log in to Melbelix to renew the subscription.";

        public const string TWO_FACTOR_ENABLED = "Please disable Two-Factor Authentication on Melbelix web application to log in.";
        public const string TWO_FACTOR_REQURIED = "TWO_FACTOR_AUTH_REQUIRED";
        
        public const string ACCOUNT_RESTRICTED = "No valid recipient found. Your files have NOT been sent.";
    }

}
