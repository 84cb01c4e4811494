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
    }

    /// <summary>The kind of value a text input accepts.</summary>
    public enum ValidationType
    {
        Text,
        Integer
    }
}
