// Replacement for the outside Privobex.Web library: the base of an asynchronous handler routed by its
// URL attributes (PageFreeHandler) that writes its own response.
using System;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web.Handlers
{
    public abstract class SimpleAsyncHandler : IHttpAsyncHandler
    {
        public virtual bool IsReusable => false;

        /// <summary>The response's content type, set before the handler runs; null leaves it as is.</summary>
        protected virtual string ResponseContentType => null;

        protected abstract Task ProcessRequestAsync(HttpContext context);

        /// <summary>Runs the handler (with HttpContext.Current kept through its awaits).</summary>
        public Task RunAsync(HttpContext context)
        {
            if (this.ResponseContentType != null)
                context.Response.ContentType = this.ResponseContentType;
            return HttpContextFlow.Run(context, () => this.ProcessRequestAsync(context));
        }

        IAsyncResult IHttpAsyncHandler.BeginProcessRequest(HttpContext context, AsyncCallback cb, object extraData)
        {
            var task = this.RunAsync(context);
            var source = new TaskCompletionSource<object>(extraData);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    source.TrySetException(t.Exception.InnerExceptions);
                else if (t.IsCanceled)
                    source.TrySetCanceled();
                else
                    source.TrySetResult(null);
                cb?.Invoke(source.Task);
            }, TaskScheduler.Default);
            return source.Task;
        }

        void IHttpAsyncHandler.EndProcessRequest(IAsyncResult result) => ((Task)result).GetAwaiter().GetResult();

        void IHttpHandler.ProcessRequest(HttpContext context) => this.RunAsync(context).GetAwaiter().GetResult();
    }
}
