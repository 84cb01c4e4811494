/*
 * Checks user-entered names for various object kinds and returns a ValidationResults holding
 * either success or a message that uses the kind's display label. Every public entry point passes
 * a label and the value to one of three validators. Each validator first runs BaseValidate and
 * stops at the first failure, then applies its own set of allowed characters. Most kinds use
 * Validate, Module names use ValidateNoSpaces, and Variable names use ValidateVariable.
 */
using System;
using System.Linq;
using Privobex.Web;

namespace Privobex.BuildMaster.Web.WebApplication
{
    internal static class CommonNameValidator
    {
        /// <summary>
        /// Upper bound checked in BaseValidate and quoted in its message; a name of exactly 50
        /// characters passes.
        /// </summary>
        public const int MaxLength = 50;

        public static ValidationResults Server(string value) => Validate("Server", value);
        public static ValidationResults Raft(string value) => Validate("Raft", value);
        public static ValidationResults Plan(string value) => Validate("Plan", value);
        public static ValidationResults Script(string value) => Validate("Script", value);
        public static ValidationResults Module(string value) => ValidateNoSpaces("Module", value);
        public static ValidationResults Environment(string value) => Validate("Environment", value);
        public static ValidationResults Pipeline(string value) => Validate("Pipeline", value);
        public static ValidationResults Credential(string value) => Validate("Credential", value);
        public static ValidationResults ServerRole(string value) => Validate("Server Role", value);
        public static ValidationResults ReleaseTemplate(string value) => Validate("Release Template", value);
        public static ValidationResults TextTemplate(string value) => Validate("Text Template", value);
        public static ValidationResults ValidateCredential(string value) => Validate("Credential", value);
        public static ValidationResults ValidateSecureResource(string value) => Validate("Secure Resource", value);
        public static ValidationResults Variable(string value) => ValidateVariable("Variable", value);

        /// <summary>
        /// Checks run in order and the first failure wins. The empty check comes first so value[0]
        /// can be read, and the letter check comes before the trim check, so " abc" is reported as
        /// not starting with a letter while "abc " gets the spaces message.
        /// </summary>
        private static ValidationResults BaseValidate(string nameType, string value)
        {
            if (value.Length == 0)
                return new ValidationResults(false, nameType + " names must be at least 1 character in length.");
            if (!char.IsLetter(value[0]))
                return new ValidationResults(false, nameType + " names must start with a letter.");
            if (value.Trim() != value)
                return new ValidationResults(false, nameType + " names must not contain leading or trailing spaces.");
            if (value.Length > MaxLength)
                return new ValidationResults(false, nameType + " names must be " + MaxLength + " characters or fewer in length.");

            return new ValidationResults(true);
        }

        private static ValidationResults Validate(string nameType, string value)
        {
            var baseResults = BaseValidate(nameType, value);
            if (!baseResults.IsValid)
                return baseResults;

            // Spaces pass here, but BaseValidate has already rejected leading and trailing ones,
            // so only inner spaces remain; char.IsLetterOrDigit accepts Unicode letters and
            // digits, not just ASCII.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '_' || c == '-'))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, spaces, periods, underscores, or dashes.");

            return new ValidationResults(true);
        }

        private static ValidationResults ValidateNoSpaces(string nameType, string value)
        {
            var baseResults = BaseValidate(nameType, value);
            if (!baseResults.IsValid)
                return baseResults;

            // Stricter than Validate because neither spaces nor periods are allowed, so "My
            // Module" and "my.module" fail while "my_module-2" passes.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, underscores, or dashes.");

            return new ValidationResults(true);
        }

        private static ValidationResults ValidateVariable(string nameType, string value)
        {
            var baseResults = BaseValidate(nameType, value);
            if (!baseResults.IsValid)
                return baseResults;

            // Allows inner spaces and underscores but, unlike Validate, no periods or dashes, so
            // "build-number" is rejected.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == ' '))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, underscores, or spaces.");

            return new ValidationResults(true);
        }
    }
}
