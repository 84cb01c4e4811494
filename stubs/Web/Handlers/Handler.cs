// Replacement for the outside Privobex.Web library: handlers chosen per request, the dynamic
// handling factory that asks them in order, and redirects.
using System;
using System.Web;

namespace Privobex.Web.Handlers
{
    /// <summary>What a handler is asked with: the request's context, method, path and file.</summary>
    public sealed class GetHandlerParams
    {
        public GetHandlerParams(HttpContext context)
            : this(context, context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.PhysicalPath)
        {
        }
        public GetHandlerParams(HttpContext context, string requestType, string url, string pathTranslated)
        {
            this.Context = context;
            this.RequestType = requestType;
            this.Url = url;
            this.PathTranslated = pathTranslated;
        }

        public HttpContext Context { get; }
        public string RequestType { get; }
        public string Url { get; }
        public string PathTranslated { get; }
    }

    /// <summary>
    /// Picks the IHttpHandler for a request (GetHttpHandler, null when it has none), or, built
    /// from a delegate, is itself the handler that runs it.
    /// </summary>
    public class Handler : IHttpHandler
    {
        private readonly Action<HttpContext> process;

        protected Handler()
        {
        }
        public Handler(Action<HttpContext> process) => this.process = process;

        public virtual bool IsReusable => false;

        public virtual IHttpHandler GetHttpHandler(GetHandlerParams args) => this;

        public virtual void ProcessRequest(HttpContext context) => this.process?.Invoke(context);
    }

    /// <summary>Redirects to a URL (301 when permanent, else 302), optionally keeping the query string.</summary>
    public sealed class RedirectHandler : Handler
    {
        public RedirectHandler(string url, bool permanent, bool preserveQueryString = false)
        {
            this.Url = url;
            this.Permanent = permanent;
            this.PreserveQueryString = preserveQueryString;
        }

        public string Url { get; }
        public bool Permanent { get; }
        public bool PreserveQueryString { get; }

        public override void ProcessRequest(HttpContext context)
        {
            var url = this.Url;
            if (this.PreserveQueryString && context.Request.Url.Query.Length > 1)
                url += (url.Contains("?") ? "&" : "?") + context.Request.Url.Query.Substring(1);
            if (this.Permanent)
                context.Response.RedirectPermanent(url, false);
            else
                context.Response.Redirect(url, false);
        }
    }
}
