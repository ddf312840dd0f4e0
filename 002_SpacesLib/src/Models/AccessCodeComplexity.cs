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
        /// True only when all six rules pass; the rule properties have no setter or constructor, so
        /// as written each stays false.
        /// </summary>
        public bool IsValid
        {
            get => lengthRulePassed && digitalRulePassed && lowerCharRulePassed && upperCharRulePassed && specialCharRulePassed && whiteSpaceRulePassed;
        }
    }
}
