// Replacement for the outside Privobex library's LazyCached<T>: one lazily created value shared by
// every user, each use held through Acquire().
using System;

namespace Privobex
{
    public sealed class LazyCached<T> where T : class
    {
        private readonly Func<T> factory;
        private readonly object syncLock = new object();
        private T value;

        public LazyCached(Func<T> factory)
        {
            this.factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        /// <summary>
        /// Returns a handle to the value, creating it on first use; dispose the handle when done.
        /// </summary>
        public Handle Acquire()
        {
            lock (this.syncLock)
            {
                if (this.value == null)
                    this.value = this.factory();
                return new Handle(this.value);
            }
        }

        public sealed class Handle : IDisposable
        {
            internal Handle(T value) => this.Value = value;

            public T Value { get; }

            /// <summary>
            /// The value stays cached for the next user.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
