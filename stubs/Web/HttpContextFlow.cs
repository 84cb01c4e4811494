// Replacement for the outside Privobex.Web library: keeps HttpContext.Current set after the awaits of
// a request's async code. Mono's System.Web keeps HttpContext.Current in the thread's (illogical) call
// context, which an await does not carry to its continuation, and which a continuation run inside the
// captured execution context does not see. Here the request's context is also kept in an AsyncLocal,
// which goes with the execution context into every continuation (also after ConfigureAwait(false))
// and sets HttpContext.Current again there; so do the other values kept there, such as the request's
// user (UserContext). The request's code also runs with a synchronization context that sets
// HttpContext.Current before each continuation. (Putting the context in the logical call context
// instead would make it travel with every call into the web server's domain, which fails.)
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web
{
    public static class HttpContextFlow
    {
        private static readonly AsyncLocal<HttpContext> flowingContext = new AsyncLocal<HttpContext>(e =>
        {
            if (e.CurrentValue != null)
                HttpContext.Current = e.CurrentValue;
        });

        /// <summary>Runs <paramref name="body"/> with HttpContext.Current set through all of its awaits.</summary>
        public static Task Run(HttpContext context, Func<Task> body)
        {
            if (context == null)
                return body();

            // kept in the caller's execution context, so the rest of the request (its handler) has it too
            flowingContext.Value = context;
            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HttpContextSynchronizationContext(context));
            try
            {
                return EndOnRedirectAsync(context, body);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// Response.Redirect ends the response by aborting the thread (while the request may time out); the request
        /// ends here as it would then, but the abort does not go on to the caller as the request's error.
        /// </summary>
        private static async Task EndOnRedirectAsync(HttpContext context, Func<Task> body)
        {
            try
            {
                await body();
            }
            catch (ThreadAbortException) when (context.Response.IsRequestBeingRedirected)
            {
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
                    Thread.ResetAbort();
                context.ApplicationInstance?.CompleteRequest();
            }
        }

        private sealed class HttpContextSynchronizationContext : SynchronizationContext
        {
            private readonly HttpContext context;

            public HttpContextSynchronizationContext(HttpContext context) => this.context = context;

            public override void Post(SendOrPostCallback d, object state) => ThreadPool.UnsafeQueueUserWorkItem(_ => this.Invoke(d, state), null);

            public override void Send(SendOrPostCallback d, object state) => this.Invoke(d, state);

            public override SynchronizationContext CreateCopy() => new HttpContextSynchronizationContext(this.context);

            private void Invoke(SendOrPostCallback d, object state)
            {
                var previousContext = HttpContext.Current;
                var previousSync = SynchronizationContext.Current;
                HttpContext.Current = this.context;
                SynchronizationContext.SetSynchronizationContext(this);
                try
                {
                    d(state);
                }
                finally
                {
                    SynchronizationContext.SetSynchronizationContext(previousSync);
                    HttpContext.Current = previousContext;
                }
            }
        }
    }
}
