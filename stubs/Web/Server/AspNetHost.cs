// Part of the replacement for the outside Privobex.Web.Server library (see IntegratedServer.cs).
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Privobex.Web.Server
{
    /// <summary>
    /// Lives in the ASP.NET application domain that <see cref="ApplicationHost.CreateApplicationHost"/>
    /// makes over the web folder, and hands each relayed request to <see cref="HttpRuntime.ProcessRequest"/>.
    /// </summary>
    internal sealed class AspNetHost : MarshalByRefObject, IRegisteredObject
    {
        private static readonly PropertyInfo DomainUnloading = typeof(HttpRuntime).GetProperty("DomainUnloading", BindingFlags.Static | BindingFlags.NonPublic);
        private static readonly string[] DefaultPages = { "default.aspx", "Default.aspx", "index.html", "default.htm", "index.htm" };

        // the requests this domain has taken and not yet ended
        private static int running;

        static AspNetHost()
        {
            // A restart (HostingEnvironment.InitiateShutdown) unloads the domain at once, aborting
            // what runs in it: the requests it has taken, the one that asked for the restart among
            // them, end first (new ones go to a new domain meanwhile).
            AppDomain.CurrentDomain.DomainUnload += (s, e) => SpinWait.SpinUntil(() => Volatile.Read(ref running) <= 0, TimeSpan.FromSeconds(30));
        }

        public AspNetHost()
        {
            HostingEnvironment.RegisterObject(this);
        }

        public bool UseDefaultPages { get; set; }
        public AppDomain Domain => AppDomain.CurrentDomain;

        public override object InitializeLifetimeService() => null;

        public void ProcessRequest(ListenerConnection connection)
        {
            // Once the application has begun to shut down (HostingEnvironment.InitiateShutdown, a
            // changed Web.config), Mono's HttpRuntime drops every request it is given without an
            // answer: the server then makes the request again in a new domain.
            if (DomainUnloading?.GetValue(null) is true)
                throw new AppDomainUnloadedException("The application is shutting down.");

            var path = connection.Request.UriPath;
            if (this.UseDefaultPages && path.EndsWith("/", StringComparison.Ordinal))
                path = FindDefaultPage(path);

            // in an execution context of its own, so that what the request keeps there (HttpContextFlow,
            // UserContext) goes with its code only, and not with what this thread does next
            Interlocked.Increment(ref running);
            try
            {
                ExecutionContext.Run(ExecutionContext.Capture(), _ => HttpRuntime.ProcessRequest(new ListenerWorkerRequest(connection, path, () => Interlocked.Decrement(ref running))), null);
            }
            catch
            {
                Interlocked.Decrement(ref running);
                throw;
            }
        }

        private static string FindDefaultPage(string folderPath)
        {
            var folder = ListenerWorkerRequest.MapVirtualPath(folderPath);
            if (folder != null)
            {
                foreach (var page in DefaultPages)
                {
                    if (File.Exists(Path.Combine(folder, page)))
                        return folderPath + page;
                }
            }

            return folderPath;
        }

        void IRegisteredObject.Stop(bool immediate) => HostingEnvironment.UnregisterObject(this);
    }
}
