// Replacement for the outside Privobex.Web library: the base of the application's HTTP module.
// It turns the ASP.NET application events into overridable async steps: the first request,
// begin request, authentication (forms cookie, or the integrated Windows user when enabled),
// authorization, after the handler is mapped, end request and error.
using System;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Privobex.Web
{
    public abstract class PrivobexHttpModule : IHttpModule
    {
        private static Task firstRequest;
        private static readonly object firstRequestLock = new object();

        protected static Task Complete => Task.CompletedTask;

        protected virtual bool IntegratedAuthenticationEnabled => false;

        public void Init(HttpApplication app)
        {
            Add(app.AddOnBeginRequestAsync, this.OnBeginRequestAsync);
            Add(app.AddOnPostAuthenticateRequestAsync, this.OnAuthenticateAsync);
            Add(app.AddOnPostAuthorizeRequestAsync, a => this.AuthorizeRequestAsync(a));
            Add(app.AddOnPostMapRequestHandlerAsync, a => this.PostMapRequestHandlerAsync(a));
            Add(app.AddOnEndRequestAsync, a => this.EndRequestAsync(a));
            app.Error += (s, e) => this.ErrorAsync((HttpApplication)s).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
        }

        private static void Add(Action<BeginEventHandler, EndEventHandler> add, Func<HttpApplication, Task> step)
        {
            var helper = new EventHandlerTaskAsyncHelper((s, e) => HttpContextFlow.Run(((HttpApplication)s).Context, () => step((HttpApplication)s)));
            add(helper.BeginEventHandler, helper.EndEventHandler);
        }

        private async Task OnBeginRequestAsync(HttpApplication app)
        {
            Task first;
            lock (firstRequestLock)
                first = firstRequest ??= this.BeginFirstRequestAsync(app);
            try
            {
                await first;
            }
            catch
            {
                // a failed start-up is tried again on the next request
                lock (firstRequestLock)
                {
                    if (firstRequest == first)
                        firstRequest = null;
                }
                throw;
            }
            await this.BeginRequestAsync(app);
        }

        private Task OnAuthenticateAsync(HttpApplication app)
        {
            if (this.IntegratedAuthenticationEnabled && (app.Context.User == null || !app.Context.User.Identity.IsAuthenticated))
            {
                var logonUser = app.Request.ServerVariables["LOGON_USER"];
                if (!string.IsNullOrEmpty(logonUser))
                {
                    var name = this.GetIntegratedAuthenticationUserName(app, logonUser);
                    if (!string.IsNullOrEmpty(name))
                        app.Context.User = new GenericPrincipal(new GenericIdentity(name, "Integrated"), new string[0]);
                }
            }
            return this.AuthenticateRequestAsync(app);
        }

        protected virtual Task BeginFirstRequestAsync(HttpApplication app) => Complete;
        protected virtual Task BeginRequestAsync(HttpApplication app) => Complete;
        protected virtual Task AuthenticateRequestAsync(HttpApplication app) => Complete;
        protected virtual Task AuthorizeRequestAsync(HttpApplication app) => Complete;
        protected virtual Task PostMapRequestHandlerAsync(HttpApplication app) => Complete;
        protected virtual Task EndRequestAsync(HttpApplication app) => Complete;
        protected virtual Task ErrorAsync(HttpApplication app) => Complete;

        /// <summary>The user name for the Windows logon name, or null to leave the request anonymous.</summary>
        protected virtual string GetIntegratedAuthenticationUserName(HttpApplication app, string logonUser) => logonUser;

        /// <summary>True for handlers whose errors are written as plain text (AJAX calls).</summary>
        protected virtual bool ShouldWriteExceptionAsText(IHttpHandler handler) => handler is Handlers.IDelegatingHttpHandler d && d.Method != null;

        protected static void WriteTextException(HttpResponse response, Exception ex)
        {
            response.StatusCode = ex is HttpException h ? h.GetHttpCode() : 500;
            response.ContentType = "text/plain";
            response.Write(ex.Message);
        }
    }
}
