using System;
using System.Threading;
using System.Threading.Tasks;

// Replacement for the outside Privobex library: a value loaded once, on first use, by a
// synchronous or an asynchronous loader (whichever is asked first).
namespace Privobex
{
    public sealed class LazyAsync<T>
    {
        private readonly Func<T> load;
        private readonly Func<Task<T>> loadAsync;
        private readonly object sync = new object();
        private Task<T> task;

        public LazyAsync(Func<T> load, Func<Task<T>> loadAsync)
        {
            this.load = load ?? throw new ArgumentNullException(nameof(load));
            this.loadAsync = loadAsync ?? throw new ArgumentNullException(nameof(loadAsync));
        }

        public T Value
        {
            get
            {
                Task<T> t;
                lock (this.sync)
                {
                    if (this.task == null)
                    {
                        try
                        {
                            this.task = Task.FromResult(this.load());
                        }
                        catch (Exception ex)
                        {
                            var failed = new TaskCompletionSource<T>();
                            failed.SetException(ex);
                            this.task = failed.Task;
                        }
                    }
                    t = this.task;
                }
                return t.GetAwaiter().GetResult();
            }
        }

        public Task<T> ValueAsync
        {
            get
            {
                lock (this.sync)
                    return this.task ?? (this.task = this.loadAsync());
            }
        }
    }
}
