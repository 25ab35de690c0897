/*
 * Orders posted messages by arrival: each post enqueues its message, then polls every millisecond
 * until that message is at the head of the queue, sends it and removes it from the queue. Dispose
 * cancels the wait, so pending posts end with a cancellation exception.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Service
{
    internal sealed partial class SynchronizedMessageWriter : IDisposable
    {
        private readonly ConcurrentQueue<AgentMessageContainer> messageQueue = new ConcurrentQueue<AgentMessageContainer>();
        private readonly CancellationTokenSource lockCancellation = new CancellationTokenSource();
        private readonly Func<AgentMessageContainer, Task> sendMessageAsync;

        public SynchronizedMessageWriter(Func<AgentMessageContainer, Task> sendMessageAsync)
        {
            this.sendMessageAsync = sendMessageAsync;
        }

        public bool IsEmpty => this.messageQueue.IsEmpty;
        
        public Task PostMessageAsync(AgentMessageContainer message)
        {
            return this.PostMessageInternalAsync(message);
        }
        /// <summary>
        /// Unlike PostMessageAsync, this returns no task, so the caller cannot wait for its turn or
        /// see its exceptions; a message that cannot be sent is logged and dropped.
        /// </summary>
        public async void PostMessage(AgentMessageContainer message)
        {
            try
            {
                await this.PostMessageInternalAsync(message).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Debug("Message not sent: " + ex.Message);
            }
        }
        public void Dispose()
        {
            this.lockCancellation.Cancel();
        }

        private async Task PostMessageInternalAsync(AgentMessageContainer message)
        {
            this.messageQueue.Enqueue(message);
            AgentMessageContainer? result;
            // The loop ends only when this exact message is first in the queue; the delay throws
            // once Dispose cancels the token.
            while (!this.messageQueue.TryPeek(out result) || result != message)
                await Task.Delay(1, this.lockCancellation.Token).ConfigureAwait(false);

            this.lockCancellation.Token.ThrowIfCancellationRequested();
            try
            {
                await this.sendMessageAsync(message).ConfigureAwait(false);
            }
            finally
            {
                this.messageQueue.TryDequeue(out _);
            }
        }
    }
}
