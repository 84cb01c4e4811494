// Replacement for the outside Privobex.Web library: a query-string argument that names nothing valid;
// the request ends with 400 Bad Request.
using System.Web;

namespace Privobex.Web.HttpArgs
{
    public sealed class HttpArgumentException : HttpException
    {
        public HttpArgumentException(string argumentName, string message)
            : base(400, $"The argument {argumentName} is not valid: {message}")
        {
            this.ArgumentName = argumentName;
        }

        public string ArgumentName { get; }
    }
}
