using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// A running worker and the sessions it serves. A message to the worker is the session id
    /// (Int32), the message type code (Int32), the agent type (byte) and the data; a reply from it
    /// is the session id, the message type code and the data.
    /// </summary>
    internal sealed class HostedProcess
    {
        private readonly HashSet<int> sessions = new HashSet<int>();
        private readonly SharedMemoryMessenger messenger;
        private readonly CancellationTokenSource stopSource = new CancellationTokenSource();
        private int released;

        public HostedProcess(SlimProcess process, AgentType agentType, int? sessionId, SharedMemoryMessenger messenger, string binaryPath, bool isolated = false, string userName = null)
        {
            this.Process = process;
            this.AgentType = agentType;
            this.messenger = messenger;
            this.BinaryPath = binaryPath;
            this.Isolated = isolated;
            this.UserName = userName;
            this.LastUsed = DateTime.UtcNow;
            if (sessionId != null)
                this.sessions.Add(sessionId.Value);

            _ = this.ReceiveRepliesAsync();
        }

        public SlimProcess Process { get; }
        public AgentType AgentType { get; }
        public string BinaryPath { get; }
        public bool Isolated { get; }
        public string UserName { get; }
        public DateTime LastUsed { get; private set; }

        public bool HasSession(int sessionId)
        {
            lock (this.sessions)
                return this.sessions.Contains(sessionId);
        }
        public void AddSession(int sessionId)
        {
            lock (this.sessions)
                this.sessions.Add(sessionId);
        }
        public void RemoveSession(int sessionId)
        {
            lock (this.sessions)
                this.sessions.Remove(sessionId);
        }

        public Task PostMessageAsync(int sessionId, AgentMessageContainer message)
        {
            this.LastUsed = DateTime.UtcNow;

            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(sessionId);
            writer.Write(message.MessageTypeCode);
            writer.Write((byte)message.AgentType);
            message.MessageData.Position = 0;
            message.MessageData.CopyTo(frame);

            return this.messenger.SendAsync(frame.ToArray(), this.stopSource.Token);
        }

        /// <summary>
        /// Ends the worker: at once when forced, otherwise by asking it to exit and killing it if
        /// it has not within 10 seconds.
        /// </summary>
        public void Terminate(bool force = false)
        {
            if (force)
            {
                this.ReleaseAndTerminateProcess();
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await this.PostMessageAsync(0, new AgentMessageContainer(new ShutdownMessage(), 0)).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException)
                {
                }

                this.Process.WaitForExit(10000);
                this.ReleaseAndTerminateProcess();
            });
        }
        /// <summary>
        /// Kills the worker if it still runs and frees its messenger; later calls do nothing.
        /// </summary>
        public void ReleaseAndTerminateProcess()
        {
            if (Interlocked.Exchange(ref this.released, 1) == 1)
                return;

            this.stopSource.Cancel();
            this.Process.Kill();
            this.messenger.Dispose();
            this.Process.Dispose();
        }

        private async Task ReceiveRepliesAsync()
        {
            try
            {
                while (true)
                {
                    var reply = await this.messenger.ReceiveAsync(this.stopSource.Token).ConfigureAwait(false);
                    this.LastUsed = DateTime.UtcNow;

                    var sessionId = BitConverter.ToInt32(reply, 0);
                    var messageTypeCode = BitConverter.ToInt32(reply, 4);
                    HostedProcessManager.Instance.OnResponseReceived(new CommandResponseEventArgs(this, messageTypeCode, sessionId, new MemoryStream(reply, 8, reply.Length - 8)));
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException || ex is ObjectDisposedException)
            {
            }
        }
    }
}
