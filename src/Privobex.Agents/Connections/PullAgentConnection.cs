using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// A connection between the agent and a server that the agent reaches out to. Each frame is
    /// its length (Int32), then the message type code (Int32), the session id (Int32), the agent
    /// type (byte) and the message data.
    /// </summary>
    internal abstract class PullAgentConnection : AgentConnection
    {
        protected readonly IMetaPullAgentEnvironment environment;
        protected PeerExpectation expectation;
        protected int nextSequence;
        private TcpClient client;

        protected PullAgentConnection(Stream stream, IMetaPullAgentEnvironment environment)
            : base(stream)
        {
            this.environment = environment;
            if (stream is NetworkStream networkStream)
                this.client = new TcpClient { Client = networkStream.Socket };

            this.IsConnected = stream != null;
        }

        public TcpClient Client
        {
            get => this.client;
            set
            {
                this.client = value;
                this.Stream = value.GetStream();
                this.IsConnected = true;
            }
        }
        public AsyncWriteLock WriteLock { get; } = new AsyncWriteLock();
        public bool HasWriteLock => this.WriteLock.Token != null;
        public bool IsAuthenticated => (this.Stream as SslStream)?.IsAuthenticated == true;
        public bool IsSigned => (this.Stream as SslStream)?.IsSigned == true;
        public bool IsEncrypted => (this.Stream as SslStream)?.IsEncrypted == true;

        public async Task AuthenticateAsync(X509Certificate2 certificate)
        {
            var sslStream = new SslStream(this.Stream);
            await sslStream.AuthenticateAsServerAsync(certificate).ConfigureAwait(false);
            this.Stream = sslStream;
        }

        public Task SendMessageAsync(AgentMessageContainer message) => this.WriteMessageAsync(this.WriteLock.Token, message, true, CancellationToken.None);

        /// <summary>
        /// Reads the next frame; returns null once the server has closed the connection.
        /// </summary>
        public async Task<AgentMessageContainer> ReceiveMessageAsync()
        {
            var header = new byte[13];
            int read = await this.Stream.ReadBlockTimeoutAsync(header, 0, 4).ConfigureAwait(false);
            if (read == 0)
            {
                this.OnDisconnected(true);
                return null;
            }

            var length = BitConverter.ToInt32(header, 0);
            if (read < 4 || length < 9 || await this.Stream.ReadBlockTimeoutAsync(header, 4, 9).ConfigureAwait(false) < 9)
                throw new AgentConnectionException();

            var data = new byte[length - 9];
            if (await this.Stream.ReadBlockTimeoutAsync(data, 0, data.Length).ConfigureAwait(false) < data.Length)
                throw new AgentConnectionException();

            return new AgentMessageContainer(BitConverter.ToInt32(header, 4), BitConverter.ToInt32(header, 8), new MemoryStream(data, false))
            {
                AgentType = (AgentType)header[12]
            };
        }

        /// <summary>
        /// Serves the meta commands the server sends until it disconnects, replying in the
        /// command's session.
        /// </summary>
        public async Task ProcessIncomingMessagesAsync()
        {
            AgentMessageContainer message;
            while (this.IsConnected && (message = await this.ReceiveMessageAsync().ConfigureAwait(false)) != null)
            {
                var response = await AgentCommandDispatcher.MetaDispatcher.ExecuteCommandAsync(message.MessageTypeCode, message.MessageData, (IClientConnection)this).ConfigureAwait(false);
                if (response != null)
                {
                    response.Position = 0;
                    await this.SendMessageAsync(new AgentMessageContainer(0, message.SessionId, response)).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Writes one frame. A caller that already holds the write lock passes its token; any other
        /// caller waits for the lock.
        /// </summary>
        protected async Task WriteMessageAsync(object writeLockToken, AgentMessageContainer message, bool flush, CancellationToken cancellationToken)
        {
            var data = new MemoryStream();
            message.MessageData.CopyTo(data);

            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write((int)data.Length + 9);
            writer.Write(message.MessageTypeCode);
            writer.Write(message.SessionId);
            writer.Write((byte)message.AgentType);
            data.WriteTo(frame);

            using (writeLockToken == null ? await this.WriteLock.EnterAsync(cancellationToken).ConfigureAwait(false) : null)
            {
                await this.Stream.WriteAsync(frame.GetBuffer().AsMemory(0, (int)frame.Length), cancellationToken).ConfigureAwait(false);
                if (flush)
                    await this.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
                this.client?.Dispose();
        }
    }

    /// <summary>
    /// The certificate a server must present to this connection.
    /// </summary>
    internal sealed class PeerExpectation
    {
        public X509Certificate2 ExpectedPeerCertificate { get; set; }
    }
}
