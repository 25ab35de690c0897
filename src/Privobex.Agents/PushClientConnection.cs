using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Privobex.Agents.Service;

namespace Privobex.Agents
{
    internal sealed class PushClientConnection : AgentConnection, IClientConnection, Hosting.IMetaPushAgentEnvironment
    {
        internal static readonly Regex InvalidFileNameRegex = new Regex("[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]", RegexOptions.Compiled);
        private MessageFormatter messageFormatter = new StandardMessageFormatter();
        private int protocolVersion;

        public PushClientConnection(Stream stream) : base(stream)
        {
        }

        ///<inheritdoc/>
        public IConnectionContext ConnectionContext { get; private set; }
        /// <summary>
        /// Gets the session ID.
        /// </summary>
        public int SessionId { get; private set; }

        public EndPoint TcpEndPoint { get; set; }

        Hosting.IMetaAgentEnvironment IClientConnection.MetaAgentEnvironment => this;

        #region API

        public override async Task ReceiveHandshakeAsync(CancellationToken cancellationToken)
        {
            try
            {
                var handshakeBuffer = new byte[16];

                if (await this.Stream.ReadBlockAsync(handshakeBuffer, 0, handshakeBuffer.Length, cancellationToken).ConfigureAwait(false) < handshakeBuffer.Length)
                    throw new AgentConnectionException("Invalid handshake received.");

                if (AgentConnection.ProtocolGuid != new Guid(handshakeBuffer))
                    throw new AgentConnectionException("Invalid handshake received.");

                if (await this.Stream.ReadBlockAsync(handshakeBuffer, 0, 8, cancellationToken).ConfigureAwait(false) < 8)
                    throw new AgentConnectionException("Invalid handshake received.");

                var minimumProtocolVersion = BitConverter.ToInt32(handshakeBuffer, 0);
                var maximumProtocolVersion = BitConverter.ToInt32(handshakeBuffer, 4);

                if (minimumProtocolVersion == 1000 && maximumProtocolVersion <= 1000)
                {
                    this.protocolVersion = 1000;
                }
                else if (minimumProtocolVersion >= 1000 && maximumProtocolVersion <= 2000)
                {
                    this.protocolVersion = 2000;
                }
                else
                {
                    throw new AgentConnectionException("Invalid handshake received: unsupported protocol version.");
                }
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Client did not issue handshake in a timely manner.", ex);
            }
        }
        public async Task SendHandshakeResponse(int sessionId)
        {
            this.SessionId = sessionId;

            try
            {
                using (var cts = new CancellationTokenSource(AgentServerConfig.Instance.Listener.HandshakeTimeout * 1000))
                {
                    this.Stream.WriteByte((byte)AgentServerConfig.Instance.Listener.EncryptionMode);
                    await this.Stream.FlushAsync(cts.Token).ConfigureAwait(false);

                    var encryptionType = AgentServerConfig.Instance.Listener.EncryptionMode;
                    if (encryptionType == AgentEncryptionMode.Full)
                    {
                        var initializationVector = new byte[16];
                        using (var rng = new RNGCryptoServiceProvider())
                        {
                            rng.GetBytes(initializationVector);
                        }

                        this.messageFormatter = MessageFormatter.CreateAes(this.protocolVersion, AgentServerConfig.Instance.Listener.EncryptionKey, initializationVector);
                        await this.Stream.WriteAsync(initializationVector, 0, 16, cts.Token).ConfigureAwait(false);
                    }
                    else
                    {
                        this.messageFormatter = MessageFormatter.CreateStandard(this.protocolVersion);

                        if (encryptionType == AgentEncryptionMode.FullWithCertificate)
                        {
                            var certificateName = AgentServerConfig.Instance.Listener.CertificateName;

                            var store = new X509Store(StoreLocation.LocalMachine);
                            store.Open(OpenFlags.OpenExistingOnly);
                            var cert = store.Certificates.Cast<X509Certificate2>().Where(c => c.FriendlyName == certificateName).FirstOrDefault();

                            var sslStream = new SslStream(this.Stream);
                            await sslStream.AuthenticateAsServerAsync(cert).ConfigureAwait(false);

                            this.Stream = sslStream;
                        }
                    }

                    var response = new MemoryStream(100);
                    var writer = new BinaryWriter(response);
                    if (this.protocolVersion == 1000) // legacy container
                        writer.Write(sessionId);
                    else if (this.protocolVersion == 2000)
                        writer.Write(this.protocolVersion);
                    else
                        throw new InvalidOperationException("Unsupported protocol version recorded.");

                    var serverVersion = typeof(PrivobexAgentPushServer).Assembly.GetName().Version;
                    writer.Write(serverVersion.Major);
                    writer.Write(serverVersion.Minor);
                    writer.Write(serverVersion.Build);
                    writer.Write(serverVersion.Revision);

                    response.Position = 0;
                    await response.CopyToAsync(this.Stream, 1024, cts.Token).ConfigureAwait(false);
                    await this.Stream.FlushAsync(cts.Token).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timeout trying to send handshake response.", ex);
            }

            this.Stream = new DualBufferedStream(this.Stream);
            this.IsConnected = true;
        }
        public async Task<AgentMessageContainer> ReadMessageAsync()
        {
            if (!this.IsConnected)
                throw new InvalidOperationException("Channel is not connected.");

            var lengthBuffer = new byte[4];

            int readCount;
            try
            {
                readCount = await this.Stream.ReadBlockTimeoutAsync(lengthBuffer, 0, 4).ConfigureAwait(false);
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timed out while receiving message header.", ex);
            }
            catch (ObjectDisposedException)
            {
                return null;
            }

            if (readCount == 0)
            {
                this.OnDisconnected(true);
                return null;
            }
            if (readCount < 4)
                throw new AgentConnectionException();

            var size = BitConverter.ToInt32(lengthBuffer, 0);
            if (size < 0)
                throw new AgentConnectionException();

            try
            {
                var chunk = new byte[Math.Min(size, 81920)];
                var body = new MemoryStream(chunk.Length);
                int remaining = size;
                while (remaining > 0)
                {
                    int count = Math.Min(chunk.Length, remaining);
                    readCount = await this.Stream.ReadBlockTimeoutAsync(chunk, 0, count).ConfigureAwait(false);
                    if (readCount != count)
                        throw new AgentConnectionException();

                    body.Write(chunk, 0, readCount);
                    remaining -= readCount;
                }

                var message = this.messageFormatter.GetIncomingMessage(new MemoryStream(body.GetBuffer(), 0, (int)body.Length, false));

                if (this.protocolVersion >= 2000)
                    message.AgentType = this.ConnectionContext?.Product ?? 0;

                return message;
            }
            catch (OperationCanceledException ex)
            {
                throw new TimeoutException("Connection timed out while receiving message body.", ex);
            }
        }
        public async Task SendMessageAsync(int messageTypeCode, Stream messageData)
        {
            using (var outgoingStream = this.messageFormatter.GetOutgoingMessageStream(messageTypeCode, messageData))
            {
                await this.Stream.WriteAsync(BitConverter.GetBytes((int)outgoingStream.Length), 0, 4).ConfigureAwait(false);
                await outgoingStream.CopyToAsync(this.Stream).ConfigureAwait(false);
                await this.Stream.FlushAsync().ConfigureAwait(false);
            }
        }

        internal void TerminateSession()
        {
            this.OnDisconnected(false);
            this.Dispose();
        }
        #endregion

        /// <summary>
        /// Sets the connection context for this client.
        /// </summary>
        public void SetConnectionContext(IConnectionContext context)
        {
            if (this.ConnectionContext != null)
                throw new InvalidOperationException("Cannot set connection context again; context has already been set.");

            if (context.Product is < AgentType.Otter or > AgentType.BuildMaster)
                throw new InvalidOperationException(string.Format("Invalid product code received for set connection context ({0}).", context.Product));

            var ctx = context;
            if (string.IsNullOrEmpty(context.InstanceId))
            {
                // override instance ID with a stable one
                ctx = new OverriddenConnectionContext(context, this.GetDefaultInstanceId());
            }

            this.ConnectionContext = ctx;
            HostedProcessManager.Instance.EnsureVirtualHost(ctx, this.SessionId);
        }

        public string GetAgentRootPath(AgentType agentType)
        {
            return agentType switch
            {
                AgentType.Otter => AgentServerConfig.Instance.OtterRootPath,
                AgentType.BuildMaster => AgentServerConfig.Instance.BuildMasterRootPath,
                _ => throw new ArgumentException("Invalid agent type.")
            };
        }

        public string GetDefaultInstanceId()
        {
            string address;
            if (this.TcpEndPoint is IPEndPoint ipEP)
                address = ipEP.Address.ToString();
            else
                address = this.TcpEndPoint.ToString();

            return InvalidFileNameRegex.Replace(address, "_");
        }
    }
}
