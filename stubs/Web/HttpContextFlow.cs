// Replacement for the outside Privobex.Web library: keeps HttpContext.Current set after the awaits of
// a request's async code. Mono's System.Web keeps HttpContext.Current in the thread's (illogical) call
// context, which an await does not carry to its continuation, and which a continuation run inside the
// captured execution context does not see. Here the request's context is also kept in an AsyncLocal,
// which goes with the execution context into the continuations and sets HttpContext.Current again
// where a continuation enters it; so do the other values kept there, such as the request's user
// (UserContext), which also reach the code after ConfigureAwait(false). The request's code runs with
// a synchronization context that posts each continuation to a thread of its own (never inline in
// another continuation, whose context would hide HttpContext.Current again). (Putting the context in
// the logical call context instead would make it travel with every call into the web server's
// domain, which fails.)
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
            // Response.Redirect ends the response by aborting the thread: the request ends here as it would
            // then, but the abort (thrown, or kept in the body's task) does not go on as the request's error
            try
            {
                return body().ContinueWith(
                    t =>
                    {
                        if (t.Exception?.InnerException is ThreadAbortException && context.Response.IsRequestBeingRedirected)
                            context.ApplicationInstance?.CompleteRequest();
                        else
                            t.GetAwaiter().GetResult();
                    },
                    CancellationToken.None,
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default
                );
            }
            catch (ThreadAbortException) when (context.Response.IsRequestBeingRedirected)
            {
                if ((Thread.CurrentThread.ThreadState & ThreadState.AbortRequested) != 0)
                    Thread.ResetAbort();
                context.ApplicationInstance?.CompleteRequest();
                return Task.CompletedTask;
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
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
                SynchronizationContext.SetSynchronizationContext(new HttpContextSynchronizationContext(this.context));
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
