// Replacement for the outside Privobex.Web library: the base of a handler routed by its URL
// attributes (PageFreeHandler) that writes its own response.
using System.Web;

namespace Privobex.Web.Handlers
{
    public abstract class SimpleHandler : IHttpHandler
    {
        public virtual bool IsReusable => false;

        /// <summary>The response's content type, set before the handler runs; null leaves it as is.</summary>
        protected virtual string ResponseContentType => null;

        protected abstract void ProcessRequest(HttpContext context);

        void IHttpHandler.ProcessRequest(HttpContext context)
        {
            if (this.ResponseContentType != null)
                context.Response.ContentType = this.ResponseContentType;
            this.ProcessRequest(context);
        }
    }
}
