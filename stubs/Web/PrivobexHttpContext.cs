// Replacement for the outside Privobex.Web library: the current request's context.
using System.Web;

namespace Privobex.Web
{
    public static class PrivobexHttpContext
    {
        /// <summary>The context of the request being handled on this thread.</summary>
        public static HttpContext Current => HttpContext.Current;
    }
}
