using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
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
    /// Holds a single outbound (pull) connection to one central server; dials out and, after any
    /// drop, redials every ReconnectDelay until disposed. Sessions opened over that one connection
    /// are tracked here by random id.
    /// </summary>
    internal sealed partial class PrivobexAgentConnector : IDisposable, IMetaPullAgentEnvironment
    {
        private readonly object syncLock = new object();
        private readonly CancellationTokenSource disposeSource = new CancellationTokenSource();
        private readonly SynchronizedMessageWriter outgoingMessages;
        private PullClientConnection connection;
        private bool disposed;
        /// <summary>
        /// Replaced wholesale under syncLock rather than mutated, so readers outside the lock, such
        /// as message processing, see a consistent snapshot without locking.
        /// </summary>
        private ImmutableDictionary<int, IConnectionContext> activeSessions = ImmutableDictionary<int, IConnectionContext>.Empty;

        public PrivobexAgentConnector(AgentConnectionConfig config)
        {
            this.Config = config;
            // All outgoing replies funnel through one writer so concurrent responses from worker
            // processes are serialized onto the single connection.
            this.outgoingMessages = new SynchronizedMessageWriter(this.SendMessageAsync);
        }

        public AgentConnectionConfig Config { get; }
        public bool IsStarted { get; private set; }

        public void Start()
        {
            Log.Info($"Starting agent connector for {this.Config.Host}:{this.Config.Port}...");

            lock (this.syncLock)
            {
                // Start is idempotent; a second call neither adds another ResponseReceived handler
                // nor opens a second connect loop.
                if (this.IsStarted)
                    return;

                this.IsStarted = true;

                HostedProcessManager.Instance.ResponseReceived += this.HostedProcess_ResponseReceived;
                // The connect loop runs in the background so Start returns immediately even while
                // the server is unreachable.
                Task.Run(() => this.EstablishConnectionAsync());
            }
        }

        public void Dispose()
        {
            if (!this.disposed)
            {
                // Cancelling first wakes any pending handshake wait or reconnect delay in
                // EstablishConnectionAsync so the loop ends.
                this.disposeSource.Cancel();
                this.disposeSource.Dispose();

                HostedProcessManager.Instance.ResponseReceived -= this.HostedProcess_ResponseReceived;

                this.disposed = true;
            }
        }

        public string GetAgentRootPath(AgentType agentType)
        {
            string rootPath;
            switch (agentType)
            {
                case AgentType.BuildMaster:
                    rootPath = AgentServerConfig.Instance.BuildMasterRootPath;
                    break;
                case AgentType.Otter:
                    rootPath = AgentServerConfig.Instance.OtterRootPath;
                    break;
                default:
                    throw new ArgumentException("Invalid agent type.");
            }

            return rootPath;
        }
        public int CreateSession(IConnectionContext context)
        {
            // Only product codes in the Otter..BuildMaster range are accepted; anything else is
            // rejected before a virtual host is created.
            if (context.Product < AgentType.Otter || context.Product > AgentType.BuildMaster)
                throw new InvalidOperationException($"Invalid product code received for set connection context ({context.Product}).");

            var overriddenContext = context;
            // An empty or null instance id is replaced by one derived from the configured host, so
            // sessions from the same server share a host.
            if(string.IsNullOrEmpty(context.InstanceId))
                overriddenContext = new OverriddenConnectionContext(context, this.GetDefaultInstanceId());

            lock (this.syncLock)
            {
                // The id is chosen and added in the same lock, so two concurrent calls cannot both
                // pick an id not yet in activeSessions.
                var sessionId = this.GetSessionId();
                HostedProcessManager.Instance.EnsureVirtualHost(overriddenContext, sessionId);

                this.activeSessions = this.activeSessions.Add(sessionId, overriddenContext);

                return sessionId;
            }
        }
        public void TerminateSession(int sessionId)
        {
            lock (this.syncLock)
            {
                this.activeSessions = this.activeSessions.Remove(sessionId);
            }

            // Called outside the lock so the hosted process manager's cleanup does not run while
            // syncLock is held.
            HostedProcessManager.Instance.SessionDisconnected(sessionId);
        }

        public string GetDefaultInstanceId()
        {
            // The host name becomes the instance id with characters that are invalid in file names
            // replaced by underscores, e.g. a host "srv:1" gives "srv_1".
            return PushClientConnection.InvalidFileNameRegex.Replace(this.Config.Host, "_");
        }

        private async Task EstablishConnectionAsync()
        {
            while (!this.disposed)
            {
                try
                {
                    Log.Debug($"Attempting to establish connection with {this.Config.Host}:{this.Config.Port}...");
                    
                    // Any failure in connecting or handshaking is swallowed by the empty catch and
                    // the loop retries after the delay.
                    var connection = await this.ConnectAsync().ConfigureAwait(false);
                    // The handshake is given 30 seconds, or less if the connector is disposed
                    // first, whichever comes first.
                    using (var cts = new CancellationTokenSource(30000))
                    using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cts.Token, this.disposeSource.Token))
                    {
                        await connection.SendHandshakeAsync(linked.Token).ConfigureAwait(false);
                    }

                    Log.Debug($"Connection established with {this.Config.Host}:{this.Config.Port}.");

                    // The handler is attached only after a successful handshake, so a failed
                    // attempt never triggers HandleDisconnect.
                    connection.Disconnected += this.Connection_Disconnected;

                    this.connection = connection;

                    Task.Run(() => this.ProcessIncomingMessagesAsync());
                    // The loop ends once connected; a later drop starts a fresh loop from
                    // HandleDisconnect.
                    break;
                }
                catch
                {
                }

                // Throws instead of looping again once disposed, which also ends this background
                // task.
                this.disposeSource.Token.ThrowIfCancellationRequested();

                await Task.Delay(this.Config.ReconnectDelay, this.disposeSource.Token).ConfigureAwait(false);
            }
        }

        private void Connection_Disconnected(object sender, AgentDisconnectedEventArgs e)
        {
            this.HandleDisconnect((PullClientConnection)sender);
        }

        private async Task<PullClientConnection> ConnectAsync()
        {
            var tcpClient = new TcpClient();
            try
            {
                await tcpClient.ConnectAsync(this.Config.Host, this.Config.Port).ConfigureAwait(false);
                // From here on the stream belongs to the connection; the client is disposed only
                // when connecting fails.
                return new PullClientConnection(tcpClient.GetStream(), this);
            }
            catch
            {
                tcpClient.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Draws random non-zero-biased 32-bit ids until one is not already in use; negative values
        /// and zero are possible outputs.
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
                } while (this.activeSessions.ContainsKey(sessionId));                

                return sessionId;
            }
        }

        private void HandleDisconnect(PullClientConnection connection)
        {
            Log.Info($"Connection to {this.Config.Host}:{this.Config.Port} dropped.");

            lock (this.syncLock)
            {
                // Ignores drop notices from a connection that has already been replaced, so a
                // stale event cannot tear down the current one.
                if (connection == this.connection)
                {
                    if (this.connection != null)
                    {
                        this.connection.Disconnected -= this.Connection_Disconnected;
                        this.connection.Dispose();
                        this.connection = null;
                    }

                    // Reconnects only while started; a disconnect on a connector that was never
                    // started does nothing more.
                    if (this.IsStarted)
                        Task.Run(() => this.EstablishConnectionAsync());
                }
            }
        }

        private Task SendMessageAsync(AgentMessageContainer message)
        {
            lock (this.syncLock)
            {
                if (this.connection == null)
                {
                    // Messages posted while no connection exists are dropped rather than queued.
                    return Util.CompletedTask;
                }
            }

            return this.connection.SendMessageAsync(message);
        }

        private async Task ProcessIncomingMessagesAsync()
        {
            var channel = this.connection;
            // Captures the connection once; if it is replaced, this loop keeps reading only from
            // the one it started with.
            while (channel?.IsConnected == true)
            {
                AgentMessageContainer message;
                try
                {
                    message = await channel.ReceiveMessageAsync().ConfigureAwait(false);
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch
                {
                    this.HandleDisconnect(channel);
                    break;
                }

                if (message == null)
                    break;

                // Each message is handled on its own task so a slow command cannot stall reading
                // further messages.
                _ = Task.Run(() => ProcessReceivedMessageInternal(message));
            }
        }

        private async Task ProcessReceivedMessageInternal(AgentMessageContainer message)
        {
            Stream responseStream = null;
            try
            {
                // Session id 0 addresses the connector itself; other ids are routed to the worker
                // process of that session, and unknown ids are silently ignored.
                if (message.SessionId == 0)
                {
                    responseStream = await AgentCommandDispatcher.MetaDispatcher.ExecuteCommandAsync(message.MessageTypeCode, message.MessageData, this.connection).ConfigureAwait(false);
                }
                else if (activeSessions.TryGetValue(message.SessionId, out var context))
                {
                    var host = HostedProcessManager.Instance.GetVirtualHost(context.Product, context.InstanceId ?? this.GetDefaultInstanceId());
                    await host.SendMessageAsync(message.SessionId, message).ConfigureAwait(false);
                }
            }
            catch (Exception ex)
            {
                // A first byte of 1 marks a request expecting a reply; the next 16 bytes are its
                // message id, echoed back with a status byte 1 and the serialized exception.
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
                // Message type 0 carries a direct reply in the same session.
                this.outgoingMessages.PostMessage(new AgentMessageContainer(0, message.SessionId, responseStream));
            }
        }

        private void HostedProcess_ResponseReceived(object sender, CommandResponseEventArgs e)
        {
            this.outgoingMessages.PostMessage(
                new AgentMessageContainer(e.MessageId, e.SessionId, e.Data)
                {
                    AgentType = e.Process.AgentType
                }
            );
        }
    }
}
