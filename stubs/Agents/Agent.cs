// Replacement for the outside Privobex.Agents library: a connection to an agent, which offers the
// services (file operations, remote methods...) of the machine it runs on.
using System;

namespace Privobex.Agents
{
    public abstract class Agent : IDisposable
    {
        /// <summary>
        /// The service of this type the agent offers, or null when it offers none.
        /// </summary>
        public T TryGetService<T>() where T : class => this.GetService(typeof(T)) as T;
        /// <summary>
        /// The service of this type; throws NotSupportedException when the agent offers none.
        /// </summary>
        public T GetService<T>() where T : class => this.TryGetService<T>() ?? throw new NotSupportedException($"The agent does not offer {typeof(T).Name}.");

        public virtual void Dispose()
        {
        }

        protected abstract object GetService(Type serviceType);
    }
}
