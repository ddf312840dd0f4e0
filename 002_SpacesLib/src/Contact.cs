/*
 * Holds one contact's id, email and name fields as plain settable properties, with a ToString that
 * prints them all for logging.
 */
using log4net;

namespace SpacesLib
{
    /// <summary>A contact of the user.</summary>
    public class Contact
    {
        public string Id { get; set; }
        public string Email { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string FullName { get; set; }

        public Contact()
        {
        }

        /// <summary>
        /// Wraps each value in quotes, and string.Format renders a null property as empty text. For
        /// example, Id "7" with everything else null prints Contact [id="7", email="",
        /// FirstName="", LastName="", FullName=""].
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "Contact [id=\"{0}\", email=\"{1}\", FirstName=\"{2}\", LastName=\"{3}\", FullName=\"{4}\"]",
                /*0*/Id,
                /*1*/Email,
                /*2*/FirstName,
                /*3*/LastName,
                /*4*/FullName
            );
        }

        private static readonly ILog Logger = LogManager.GetLogger(typeof(Contact));
    }
}
