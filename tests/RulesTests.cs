/*
 * Checks rules that need no server: EmailHelper.IsValid on valid and invalid addresses, UploadFile
 * equality across relative and full paths, and each AccessCodeComplexity rule.
 */
using System.IO;
using SpacesLib;
using SpacesLib.Models;
using SpacesLib.Utilities;
using Xunit;

namespace Express.Tests
{
    public class RulesTests
    {
        [Theory]
        [InlineData("jane.doe@example.com", true)]
        [InlineData("Jane.Doe+tag@Example.COM", true)]
        [InlineData("\"jane doe\"@example.com", true)]
        [InlineData("jane@[192.168.0.1]", true)]
        [InlineData("jane@bücher.example", true)]
        [InlineData("", false)]
        [InlineData(null, false)]
        [InlineData("jane.example.com", false)]
        [InlineData("jane..doe@example.com", false)]
        [InlineData("jane.@example.com", false)]
        [InlineData("jane@example", false)]
        [InlineData("jane@-example.com", false)]
        public void EmailHelperIsValid(string email, bool expected)
        {
            // Quoted local parts, bracketed IP literals and non-ASCII domains pass. Empty or null
            // input, a missing @, doubled or trailing dots in the local part, a domain without a
            // dot and a domain starting with a hyphen fail.
            Assert.Equal(expected, EmailHelper.IsValid(email));
        }

        /// <summary>
        /// FileList keeps a file out when it is already listed, by this equality.
        /// </summary>
        [Fact]
        public void UploadFileEqualsTheSameFileByAnyPath()
        {
            var relative = new UploadFile { Path = "report.pdf" };
            // GetFullPath resolves against the current directory, so both objects name the same
            // file although their Path strings differ.
            var full = new UploadFile { Path = Path.GetFullPath("report.pdf") };

            Assert.True(relative.Equals(full));
            Assert.True(full.Equals(relative));
            // The hash codes must match as well, because hashed collections compare hashes before
            // calling Equals.
            Assert.Equal(relative.GetHashCode(), full.GetHashCode());
        }

        [Theory]
        [InlineData("Abcdef1$", true)]
        [InlineData("Abcde1$", false)]
        [InlineData("Abcdefg$", false)]
        [InlineData("ABCDEF1$", false)]
        [InlineData("abcdef1$", false)]
        [InlineData("Abcdefg1", false)]
        [InlineData("Abc def1$", false)]
        [InlineData(null, false)]
        public void AccessCodeComplexityChecksEveryRule(string accessCode, bool expected)
        {
            // Each failing case breaks one rule of the passing "Abcdef1$": seven characters, no
            // digit, no lower case, no upper case, no symbol, a space, or null.
            Assert.Equal(expected, new AccessCodeComplexity(accessCode).IsValid);
        }
    }
}
