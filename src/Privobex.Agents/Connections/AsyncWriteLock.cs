using System;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Lets one writer at a time use a connection; Token identifies the current holder and is
    /// null while the lock is free.
    /// </summary>
    internal sealed class AsyncWriteLock
    {
        private readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public object Token { get; private set; }

        public async Task<IDisposable> EnterAsync(CancellationToken cancellationToken = default)
        {
            await this.semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
            var holder = new Holder(this);
            this.Token = holder;
            return holder;
        }

        private sealed class Holder : IDisposable
        {
            private AsyncWriteLock owner;

            public Holder(AsyncWriteLock owner) => this.owner = owner;

            public void Dispose()
            {
                var owner = Interlocked.Exchange(ref this.owner, null);
                if (owner != null)
                {
                    owner.Token = null;
                    owner.semaphore.Release();
                }
            }
        }
    }
}
