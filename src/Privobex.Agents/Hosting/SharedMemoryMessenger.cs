using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// The channel between the service and one worker process: a named shared-memory block (a
    /// file under /dev/shm/ off Windows) split in two halves, service to worker and worker to
    /// service. Each half holds one message at a time: a state (0 empty, 1 full), the length, and
    /// the bytes.
    /// </summary>
    internal sealed class SharedMemoryMessenger : IDisposable
    {
        private const int HeaderSize = 8;
        private readonly MemoryMappedFile file;
        private readonly MemoryMappedViewAccessor view;
        private readonly string createdPath;
        private readonly long sendOffset;
        private readonly long receiveOffset;
        private readonly long capacity;
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

        private SharedMemoryMessenger(MemoryMappedFile file, bool service, string createdPath)
        {
            this.file = file;
            this.view = file.CreateViewAccessor();
            this.createdPath = createdPath;
            var half = this.view.Capacity / 2;
            this.sendOffset = service ? 0 : half;
            this.receiveOffset = service ? half : 0;
            this.capacity = half - HeaderSize;
        }

        /// <summary>
        /// Creates the block on the service side. Access is that of the service's account; the
        /// worker's user name is not applied to it.
        /// </summary>
        public static SharedMemoryMessenger Create(string name, int size, string userName)
        {
            if (name.StartsWith('/'))
                return new SharedMemoryMessenger(MemoryMappedFile.CreateFromFile(name, FileMode.CreateNew, null, size), true, name);

            return new SharedMemoryMessenger(MemoryMappedFile.CreateNew(name, size), true, null);
        }
        /// <summary>
        /// Opens a block that the service created, on the worker side.
        /// </summary>
        public static SharedMemoryMessenger Open(string name)
        {
            if (name.StartsWith('/'))
                return new SharedMemoryMessenger(MemoryMappedFile.CreateFromFile(name, FileMode.Open), false, null);

            return new SharedMemoryMessenger(MemoryMappedFile.OpenExisting(name), false, null);
        }

        public async Task SendAsync(byte[] message, CancellationToken cancellationToken)
        {
            if (message.Length > this.capacity)
                throw new InvalidOperationException($"A message of {message.Length} bytes does not fit in the messenger.");

            await this.sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                while (this.view.ReadInt32(this.sendOffset) != 0)
                    await Task.Delay(1, cancellationToken).ConfigureAwait(false);

                this.view.Write(this.sendOffset + 4, message.Length);
                this.view.WriteArray(this.sendOffset + HeaderSize, message, 0, message.Length);
                Interlocked.MemoryBarrier();
                this.view.Write(this.sendOffset, 1);
            }
            finally
            {
                this.sendLock.Release();
            }
        }
        public async Task<byte[]> ReceiveAsync(CancellationToken cancellationToken)
        {
            while (this.view.ReadInt32(this.receiveOffset) != 1)
                await Task.Delay(1, cancellationToken).ConfigureAwait(false);

            Interlocked.MemoryBarrier();
            var message = new byte[this.view.ReadInt32(this.receiveOffset + 4)];
            this.view.ReadArray(this.receiveOffset + HeaderSize, message, 0, message.Length);
            Interlocked.MemoryBarrier();
            this.view.Write(this.receiveOffset, 0);
            return message;
        }

        public void Dispose()
        {
            this.view.Dispose();
            this.file.Dispose();
            if (this.createdPath != null)
                File.Delete(this.createdPath);
        }
    }
}
