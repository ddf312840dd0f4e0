using System.Linq;

namespace SpacesLib.Models
{
    public class AccessCodeComplexity
    {
        private bool lengthRulePassed { get; }
        private bool digitalRulePassed { get; }
        private bool lowerCharRulePassed { get; }
        private bool upperCharRulePassed { get; }
        private bool specialCharRulePassed { get; }
        private bool whiteSpaceRulePassed { get; }

        /// <summary>
        /// Checks the access code against the rules that ErrorMessageHelper.EXCEPTION_ACCESS_CODE
        /// lists: 8 characters or more, a digit, a lower and an upper case letter, a special
        /// character, and no white space.
        /// </summary>
        public AccessCodeComplexity(string accessCode)
        {
            accessCode = accessCode ?? string.Empty;
            lengthRulePassed = accessCode.Length >= 8;
            digitalRulePassed = accessCode.Any(char.IsDigit);
            lowerCharRulePassed = accessCode.Any(char.IsLower);
            upperCharRulePassed = accessCode.Any(char.IsUpper);
            specialCharRulePassed = accessCode.Any(c => !char.IsLetterOrDigit(c) && !char.IsWhiteSpace(c));
            whiteSpaceRulePassed = !accessCode.Any(char.IsWhiteSpace);
        }

        /// <summary>
        /// True only when all six rules pass.
        /// </summary>
        public bool IsValid
        {
            get => lengthRulePassed && digitalRulePassed && lowerCharRulePassed && upperCharRulePassed && specialCharRulePassed && whiteSpaceRulePassed;
        }
    }
}
