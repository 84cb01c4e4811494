using System;
using System.Reflection;
using System.Web;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Web.WebApplication.SimpleHandlers.Wrappers
{
    /// <summary>
    /// Runs an asynchronous handler for ASP.NET, passing every call to it; a wrapped [AjaxMethod]
    /// handler keeps its method, so errors of AJAX calls are still written as text.
    /// </summary>
    public sealed class AsyncHandlerWrapper : IHttpAsyncHandler, IDelegatingHttpHandler
    {
        public AsyncHandlerWrapper(IHttpAsyncHandler handler)
        {
            this.Handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        public IHttpAsyncHandler Handler { get; }
        public MethodInfo Method => (this.Handler as IDelegatingHttpHandler)?.Method;
        public bool IsReusable => this.Handler.IsReusable;

        public IAsyncResult BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData) => this.Handler.BeginProcessRequest(context, cb, extraData);
        public void EndProcessRequest(IAsyncResult result) => this.Handler.EndProcessRequest(result);
        public void ProcessRequest(HttpContext context) => this.Handler.ProcessRequest(context);
    }
}
