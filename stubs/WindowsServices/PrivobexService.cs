// Replacement for the outside Privobex.WindowsServices library's service base class: a service
// that is started and stopped either interactively (Start/Stop, waiting on Task) or by the Windows
// service control manager through the ServiceBase that GetWindowsService returns. Every service
// runs in the current application domain.
using System;
using System.ServiceProcess;
using System.Threading.Tasks;

namespace Privobex.WindowsServices
{
    public abstract class PrivobexService
    {
        private readonly object syncLock = new object();
        private TaskCompletionSource<object> completion = new TaskCompletionSource<object>();

        public abstract string Name { get; }
        public abstract string FriendlyName { get; }
        public abstract string Description { get; }
        public virtual bool UseAppDomainIsolation => false;

        /// <summary>
        /// The service that this process hosts for the service control manager (the first one given
        /// to <see cref="GetWindowsService(PrivobexService[])"/>), or null when it hosts none.
        /// </summary>
        public static PrivobexService HostedInstance { get; private set; }

        /// <summary>
        /// Completes when the service stops; faults when it fails to start, restart or stop.
        /// </summary>
        public Task Task => this.completion.Task;

        /// <summary>
        /// Starts the service; it then runs until <see cref="Stop"/>.
        /// </summary>
        public void Start()
        {
            lock (this.syncLock)
            {
                // A service started again after a stop gets a new task.
                if (this.completion.Task.IsCompleted)
                    this.completion = new TaskCompletionSource<object>();

                try
                {
                    this.OnStart();
                }
                catch (Exception ex)
                {
                    this.completion.TrySetException(ex);
                    throw;
                }
            }
        }

        /// <summary>
        /// Stops the service and completes <see cref="Task"/>.
        /// </summary>
        public void Stop()
        {
            lock (this.syncLock)
            {
                try
                {
                    this.OnStop();
                    this.completion.TrySetResult(null);
                }
                catch (Exception ex)
                {
                    this.completion.TrySetException(ex);
                }
            }
        }

        /// <summary>
        /// Stops and starts the service again; <see cref="Task"/> stays running.
        /// </summary>
        public void Restart()
        {
            lock (this.syncLock)
            {
                try
                {
                    this.OnStop();
                    this.OnStart();
                }
                catch (Exception ex)
                {
                    this.completion.TrySetException(ex);
                    throw;
                }
            }
        }

        public ServiceBase GetWindowsService() => GetWindowsService(new[] { this });

        /// <summary>
        /// Returns a Windows service that starts the given services in order and stops them in the
        /// same order.
        /// </summary>
        public static ServiceBase GetWindowsService(PrivobexService[] services)
        {
            HostedInstance = services[0];
            return new HostService(services);
        }

        protected abstract void OnStart();
        protected abstract void OnStop();

        private sealed class HostService : ServiceBase
        {
            private readonly PrivobexService[] services;

            public HostService(PrivobexService[] services)
            {
                this.services = services;
                this.ServiceName = services[0].Name;
                this.CanStop = true;
            }

            protected override void OnStart(string[] args)
            {
                foreach (var service in this.services)
                    service.Start();
            }

            protected override void OnStop()
            {
                foreach (var service in this.services)
                    service.Stop();
            }
        }
    }
}
