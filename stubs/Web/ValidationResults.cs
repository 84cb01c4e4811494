// Replacement for the outside Privobex.Web library: the result of validating an input value.
namespace Privobex.Web
{
    public sealed class ValidationResults
    {
        public ValidationResults(bool isValid, string message = null)
        {
            this.IsValid = isValid;
            this.Message = message;
        }

        public bool IsValid { get; }
        public string Message { get; }

        /// <summary>A validator may return just whether the value is valid.</summary>
        public static implicit operator ValidationResults(bool isValid) => new ValidationResults(isValid);
    }

    /// <summary>The kind of value a text input accepts.</summary>
    public enum ValidationType
    {
        Text,
        Integer,
        /// <summary>No check of the value.</summary>
        None,
        /// <summary>A whole number other than zero.</summary>
        IntegerNonZero,
        /// <summary>Any number (decimals allowed).</summary>
        Number,
        /// <summary>A whole number from 0 to 255.</summary>
        Byte,
        /// <summary>true or false.</summary>
        Boolean
    }
}
