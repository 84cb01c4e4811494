// Replacement for the outside Privobex.Web library: keeps HttpContext.Current set after the awaits of
// a request's async code. Mono's System.Web keeps HttpContext.Current in the thread's call context,
// which an await does not carry to its continuation. Here the request's code runs with a
// synchronization context that sets HttpContext.Current before each continuation, and with the
// execution context's flow suppressed, so that the continuation is not run inside a copy of the
// execution context that would hide it again. (Putting the context in the logical call context
// instead would make it travel with every call into the web server's domain, which fails.)
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web
{
    public static class HttpContextFlow
    {
        /// <summary>Runs <paramref name="body"/> with HttpContext.Current set through all of its awaits.</summary>
        public static Task Run(HttpContext context, Func<Task> body)
        {
            if (context == null)
                return body();

            var previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new HttpContextSynchronizationContext(context));
            var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
            try
            {
                return body();
            }
            finally
            {
                flow?.Undo();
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
                var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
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
                    flow?.Undo();
                }
            }
        }
    }
}
