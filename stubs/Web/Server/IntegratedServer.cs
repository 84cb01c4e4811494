// Replacement for the outside Privobex.Web.Server library's integrated web server: an HttpListener
// whose requests are relayed to an ASP.NET application domain made over the web folder (Mono's System.Web).
// The assembly of this class must be in <physical path>/bin, so the ASP.NET domain can load its host.
using System;
using System.Threading;
using System.IO;
using System.Net;
using System.Runtime.Remoting;
using System.Threading.Tasks;
using System.Web.Hosting;
using Privobex.Diagnostics;

namespace Privobex.Web.Server
{
    /// <summary>
    /// Hosts an ASP.NET application on the prefixes of a <see cref="WebServerConfiguration"/>.
    /// </summary>
    public sealed class IntegratedServer : IDisposable
    {
        private readonly WebServerConfiguration configuration;
        private readonly object hostLock = new object();
        private AspNetHost host;
        private HttpListener listener;

        private IntegratedServer(WebServerConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public static IntegratedServer Create(WebServerConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));
            if (string.IsNullOrEmpty(configuration.PhysicalPath) || !Directory.Exists(configuration.PhysicalPath))
                throw new DirectoryNotFoundException($"Web application folder not found: {configuration.PhysicalPath}");
            if (configuration.Prefixes.Count == 0)
                throw new ArgumentException("No server prefixes specified.", nameof(configuration));

            return new IntegratedServer(configuration);
        }

        /// <summary>
        /// Makes the ASP.NET application domain and starts listening.
        /// </summary>
        public void Start()
        {
            if (this.listener != null)
                throw new InvalidOperationException("The web server is already started.");

            this.GetHost();

            var listener = new HttpListener();
            foreach (var prefix in this.configuration.Prefixes)
                listener.Prefixes.Add(prefix.ToString());
            if (this.configuration.AuthenticationSchemeSelectorDelegate != null)
                listener.AuthenticationSchemeSelectorDelegate = this.configuration.AuthenticationSchemeSelectorDelegate;

            listener.Start();
            this.listener = listener;
            Task.Run(() => this.ListenAsync(listener));
        }

        /// <summary>
        /// Stops listening and unloads the ASP.NET application domain.
        /// </summary>
        public void Stop()
        {
            var listener = this.listener;
            this.listener = null;
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                    listener.Close();
                }
                catch (ObjectDisposedException)
                {
                }
            }

            AspNetHost host;
            lock (this.hostLock)
            {
                host = this.host;
                this.host = null;
            }

            if (host != null)
            {
                try
                {
                    AppDomain.Unload(host.Domain);
                }
                catch (Exception ex) when (ex is AppDomainUnloadedException || ex is RemotingException || ex is CannotUnloadAppDomainException)
                {
                }
            }
        }

        public void Dispose() => this.Stop();

        private async Task ListenAsync(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception) when (!listener.IsListening)
                {
                    break;
                }
                catch (HttpListenerException)
                {
                    continue;
                }

                _ = Task.Run(() => this.Relay(context));
            }
        }

        private void Relay(HttpListenerContext context)
        {
            ListenerConnection connection = null;
            try
            {
                connection = new ListenerConnection(context, this.configuration.AllowSetHeaderWwwAuthenticate);
                var host = this.GetHost();
                try
                {
                    host.ProcessRequest(connection);
                }
                catch (Exception ex) when ((ex is AppDomainUnloadedException || ex is RemotingException) && !connection.HeadersSent)
                {
                    // The ASP.NET domain unloads itself when the application restarts (Web.config or
                    // bin changed, or a restart was asked for): make it again and try once more.
                    this.ResetHost(host);
                    this.GetHost().ProcessRequest(connection);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Integrated web server: error relaying request " + context.Request.RawUrl, "Web", ex.ToString(), ex);
                if (connection != null)
                    connection.Fail();
                else
                    context.Response.Abort();
            }
        }

        private static int hostCount;

        private AspNetHost GetHost()
        {
            lock (this.hostLock)
            {
                if (this.host == null)
                {
                    // The application manager makes the domain with ApplicationHost.CreateApplicationHost
                    // and registers it as hosted, which HostingEnvironment.QueueBackgroundWorkItem needs.
                    var host = (AspNetHost)ApplicationManager.GetApplicationManager().CreateObject(
                        "BuildMaster" + Interlocked.Increment(ref hostCount),
                        typeof(AspNetHost),
                        this.configuration.VirtualPath ?? "/",
                        Path.GetFullPath(this.configuration.PhysicalPath),
                        false
                    );
                    host.UseDefaultPages = this.configuration.UseDefaultPages;
                    this.host = host;
                }

                return this.host;
            }
        }

        private void ResetHost(AspNetHost failed)
        {
            lock (this.hostLock)
            {
                if (this.host == failed)
                    this.host = null;
            }
        }
    }
}
