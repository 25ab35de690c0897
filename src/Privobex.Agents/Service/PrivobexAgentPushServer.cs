using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Service
{
    /// <summary>
    /// Listens for incoming (push) connections; each accepted client gets its own random session id
    /// and its own outgoing message queue.
    /// </summary>
    internal sealed class PrivobexAgentPushServer : AgentListener<PushClientConnection>
    {
        private readonly Dictionary<int, PushClientConnection> clients = new Dictionary<int, PushClientConnection>();
        private readonly ConcurrentDictionary<int, SynchronizedMessageWriter> outgoingMessagesBySession = new ConcurrentDictionary<int, SynchronizedMessageWriter>();
        private bool disposed;

        public PrivobexAgentPushServer(IPAddress address, int port)
            : base(address, port)
        {
            HostedProcessManager.Instance.ResponseReceived += this.HostedProcess_ResponseReceived;
        }

        public override TimeSpan HandshakeTimeout => new TimeSpan(0, 0, AgentServerConfig.Instance.Listener.HandshakeTimeout);
        public override int MaxConcurrentHandshakes => AgentServerConfig.Instance.Listener.MaxConcurrentHandshakes;

        protected override void LogDebug(string message) => Log.Debug(message);
        protected override void LogInfo(string message) => Log.Info(message);
        protected override void LogError(string message) => Log.Error(message);

        protected override PushClientConnection CreateConnection(TcpClient tcpClient)
        {
            var allowedAddresses = AgentServerConfig.Instance.Listener.AllowedAddresses;
            if (allowedAddresses.Count > 0)
            {
                // When an allow list is configured, a client whose remote address is not on it is
                // refused before any connection object is built.
                if (!(tcpClient.Client.RemoteEndPoint is IPEndPoint ep && allowedAddresses.Contains(ep.Address)))
                {
                    throw new AgentConnectionException($"Connection refused from {tcpClient.Client.RemoteEndPoint}; address is not in the allowed addresses list.");
                }
            }

            return new PushClientConnection(tcpClient.GetStream())
            {
                TcpEndPoint = tcpClient.Client.RemoteEndPoint
            };
        }

        protected override Task OnHandshakeReceivedAsync(PushClientConnection channel, CancellationToken cancellationToken)
        {
            int newId;
            lock (this.clients)
            {
                // Handler attachment and registration happen together under the lock so
                // Channel_Disconnected always finds the client it must remove.
                channel.Disconnected += this.Channel_Disconnected;

                newId = this.GetSessionId();
                this.clients.Add(newId, channel);
            }

            // The new session id is sent back to the client as the handshake response.
            return channel.SendHandshakeResponse(newId);
        }

        protected override async Task ProcessIncomingMessagesAsync(PushClientConnection channel)
        {
            var sessionId = channel.SessionId;
            Log.Debug($"[s{sessionId}] start message loop");

            while (channel.IsConnected)
            {
                Log.Debug($"[s{sessionId}] waiting for message...");
                AgentMessageContainer message;
                try
                {
                    message = await channel.ReadMessageAsync().ConfigureAwait(false);
                    Log.Debug($"[s{sessionId}] message received ({message?.MessageData.Length.ToString() ?? "(null)"} bytes)");
                }
                catch (ObjectDisposedException)
                {
                    Log.Debug($"[s{sessionId}] channel disposed");
                    message = null;
                }
                catch (Exception ex)
                {
                    Log.Error($"[s{sessionId}] unhandled exception processing message from {channel.TcpEndPoint}: " + ex.ToString());
                    this.Channel_Disconnected(channel, EventArgs.Empty);
                    message = null;
                }

                if (message == null)
                {
                    Log.Debug($"[s{sessionId}] terminated message loop");
                    break;
                }

                // Set-connection-context messages are handled inline, so the next message is not
                // read until this one finishes; all others run concurrently.
                if (message.MessageTypeCode == AgentCommandDispatcher.SetConnectionContextCommand)
                    await this.ProcessReceivedMessageInternal(sessionId, channel, message);
                else
                    _ = Task.Run(() => this.ProcessReceivedMessageInternal(sessionId, channel, message));
            }
        }

        private async Task ProcessReceivedMessageInternal(int sessionId, PushClientConnection channel, AgentMessageContainer message)
        {
            Stream responseStream = null;
            try
            {
                // Meta messages are executed by the listener itself; all others go to the worker
                // process for the channel's instance, falling back to the default id.
                if (message.AgentType == AgentType.Meta)
                {
                    responseStream = await AgentCommandDispatcher.MetaDispatcher.ExecuteCommandAsync(message.MessageTypeCode, message.MessageData, channel).ConfigureAwait(false);
                }
                else
                {
                    var host = HostedProcessManager.Instance.GetVirtualHost(message.AgentType, channel.ConnectionContext?.InstanceId ?? channel.GetDefaultInstanceId());

                    await host.SendMessageAsync(sessionId, message).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A first byte of 1 means the sender awaits a reply; its 16-byte message id is
                // returned with status 1 and the exception, mirroring the pull connector.
                message.MessageData.Position = 0;
                if (message.MessageData.ReadByte() == 1)
                {
                    var messageId = new byte[16];
                    message.MessageData.Read(messageId, 0, 16);

                    responseStream = new MemoryStream(200);
                    var writer = new BinaryWriter(responseStream, new UTF8Encoding(false));
                    writer.Write(messageId);
                    writer.Write((byte)1);
                    AgentCommandDispatcher.SerializeException(ex, writer);
                }
            }

            if (responseStream != null)
            {
                responseStream.Position = 0;
                this.PostMessage(sessionId, new AgentMessageContainer(0, responseStream));
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The base listener is disposed first so no new clients are added while the lists are
            // copied and cleared.
            base.Dispose(disposing);

            if (!this.disposed)
            {
                if (disposing)
                {
                    PushClientConnection[] clientArray;
                    SynchronizedMessageWriter[] queueArray;
                    lock (this.clients)
                    {
                        // Copies are taken under the lock and disposed outside it, so a channel's
                        // Disconnected handler, which also takes this lock, cannot deadlock here.
                        clientArray = this.clients.Values.ToArray();
                        this.clients.Clear();

                        queueArray = this.outgoingMessagesBySession.Values.ToArray();
                        this.outgoingMessagesBySession.Clear();
                    }

                    // Disposal errors of one client or queue are ignored so the rest are still
                    // released.
                    foreach (var client in clientArray)
                    {
                        try
                        {
                            client.Dispose();
                        }
                        catch
                        {
                        }
                    }

                    foreach(var queue in queueArray)
                    {
                        try
                        {
                            queue.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                this.disposed = true;
            }
        }

        private void Channel_Disconnected(object sender, EventArgs e)
        {
            var channel = (PushClientConnection)sender;
            Log.Info(channel.TcpEndPoint?.ToString() + " disconnected.");

            lock (this.clients)
            {
                int? sessionId = null;

                // Detached first so disposing the channel below cannot re-enter this handler.
                channel.Disconnected -= this.Channel_Disconnected;

                foreach (var kvp in this.clients)
                {
                    if (kvp.Value == channel)
                    {
                        this.clients.Remove(kvp.Key);
                        sessionId = kvp.Key;
                        break;
                    }
                }

                if (sessionId != null)
                {
                    // A queue that still holds messages is kept so pending replies are not
                    // discarded.
                    if (this.outgoingMessagesBySession.TryGetValue(sessionId.Value, out var queue) && queue.IsEmpty)
                    {
                        try { queue.Dispose(); } catch { }
                        this.outgoingMessagesBySession.TryRemove(sessionId.Value, out queue);
                    }

                    HostedProcessManager.Instance.SessionDisconnected(sessionId.Value);
                }
            }

            try { channel.Dispose(); }
            catch { }
        }

        /// <summary>
        /// Must be called under the clients lock; the id is checked against clients, not against
        /// queues that may outlive a disconnect.
        /// </summary>
        private int GetSessionId()
        {
            using (var rng = RandomNumberGenerator.Create())
            {
                byte[] buffer = new byte[4];
                int sessionId;
                do
                {
                    rng.GetBytes(buffer);
                    sessionId = BitConverter.ToInt32(buffer, 0);
                } while (this.clients.ContainsKey(sessionId));

                return sessionId;
            }
        }

        private void PostMessage(int sessionId, AgentMessageContainer message)
        {
            // The queue for a session is created on its first outgoing message.
            this.outgoingMessagesBySession.GetOrAdd(sessionId, this.CreateMessageQueue).PostMessage(message);
        }
        private SynchronizedMessageWriter CreateMessageQueue(int sessionId)
        {
            return new SynchronizedMessageWriter(m => this.SendMessageAsync(sessionId, m));
        }
        private Task SendMessageAsync(int sessionId, AgentMessageContainer message)
        {
            PushClientConnection channel;
            lock (this.clients)
            {
                if (!this.clients.TryGetValue(sessionId, out channel))
                    throw new Exception();
            }

            // Rewound because the stream was written to before being posted.
            message.MessageData.Position = 0;
            return channel.SendMessageAsync(message.MessageTypeCode, message.MessageData);
        }

        private void HostedProcess_ResponseReceived(object sender, CommandResponseEventArgs e)
        {
            this.PostMessage(
                e.SessionId,
                new AgentMessageContainer(e.MessageId, e.Data)
                {
                    AgentType = e.Process.AgentType
                }
            );
        }

        internal void TerminateSession(int sessionId)
        {
            lock (this.clients)
            {
                if (this.clients.TryGetValue(sessionId, out var client))
                {
                    // Only ends a session still registered; an unknown id does nothing.
                    client.TerminateSession();
                }
            }
        }
    }
}
