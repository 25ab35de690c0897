using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    internal static class StreamExtensions
    {
        /// <summary>
        /// Once the first byte of a block has arrived, the rest must arrive within this time.
        /// </summary>
        public static readonly TimeSpan BlockTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Reads until count bytes are read or the stream ends; returns the number read.
        /// </summary>
        public static async Task<int> ReadBlockAsync(this Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            int total = 0;
            while (total < count)
            {
                int read = await stream.ReadAsync(buffer.AsMemory(offset + total, count - total), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                    break;

                total += read;
            }

            return total;
        }
        /// <summary>
        /// Waits as long as it takes for the block to start, then reads the rest within
        /// <see cref="BlockTimeout"/>; a late block throws <see cref="OperationCanceledException"/>.
        /// </summary>
        public static async Task<int> ReadBlockTimeoutAsync(this Stream stream, byte[] buffer, int offset, int count)
        {
            if (count == 0)
                return 0;

            int first = await stream.ReadAsync(buffer.AsMemory(offset, count)).ConfigureAwait(false);
            if (first == 0)
                return 0;

            using (var cts = new CancellationTokenSource(BlockTimeout))
                return first + await stream.ReadBlockAsync(buffer, offset + first, count - first, cts.Token).ConfigureAwait(false);
        }

        public static Task WaitForSignalAsync(this CancellationToken cancellationToken)
        {
            var completion = new TaskCompletionSource();
            cancellationToken.Register(() => completion.TrySetResult());
            return completion.Task;
        }

        /// <summary>
        /// True when the exception, or any exception inside it, is of one of the given types.
        /// </summary>
        public static bool ContainsType(this Exception exception, params Type[] types)
        {
            for (var ex = exception; ex != null; ex = ex.InnerException)
            {
                if (types.Any(t => t.IsInstanceOfType(ex)))
                    return true;
                if (ex is AggregateException aggregate && aggregate.InnerExceptions.Any(e => e.ContainsType(types)))
                    return true;
            }

            return false;
        }
    }
}
