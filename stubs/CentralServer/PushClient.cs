/*
 * Stand-in for the central server's side of a push connection: it connects to the agent's
 * listener, sends the handshake, and exchanges framed messages, using the agent's own message
 * formatters for the body and its encryption.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Connections;

namespace Privobex.Stubs
{
    public sealed class PushClient : IDisposable
    {
        private readonly TcpClient client = new TcpClient();
        private Stream stream;
        private MessageFormatter formatter;

        /// <summary>
        /// The encryption byte of the handshake response.
        /// </summary>
        public int EncryptionMode { get; private set; }
        /// <summary>
        /// The session id (protocol 1000) or the protocol version (2000) of the handshake response.
        /// </summary>
        public int ResponseValue { get; private set; }
        public Version ServerVersion { get; private set; }

        public async Task ConnectAsync(string host, int port, int minimumVersion = 2000, int maximumVersion = 2000, byte[] aesKey = null)
        {
            await this.client.ConnectAsync(host, port);
            this.stream = this.client.GetStream();

            var handshake = new MemoryStream();
            var writer = new BinaryWriter(handshake);
            writer.Write(AgentConnection.ProtocolGuid.ToByteArray());
            writer.Write(minimumVersion);
            writer.Write(maximumVersion);
            await this.stream.WriteAsync(handshake.ToArray());

            // Replies have the same form in every protocol version, the form that 2000 reads.
            var reader = new BinaryReader(this.stream);
            this.EncryptionMode = reader.ReadByte();
            if (this.EncryptionMode == (int)AgentEncryptionMode.Full)
                this.formatter = MessageFormatter.CreateAes(2000, aesKey, reader.ReadBytes(16));
            else
                this.formatter = MessageFormatter.CreateStandard(2000);

            this.ResponseValue = reader.ReadInt32();
            this.ServerVersion = new Version(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        }

        public async Task SendAsync(int messageTypeCode, byte[] data)
        {
            using var body = (MemoryStream)this.formatter.GetOutgoingMessageStream(messageTypeCode, new MemoryStream(data));
            await this.stream.WriteAsync(BitConverter.GetBytes((int)body.Length));
            await this.stream.WriteAsync(body.ToArray());
        }

        /// <summary>
        /// Reads the next message, or returns null when the agent has closed the connection.
        /// </summary>
        public async Task<(int MessageTypeCode, byte[] Data)?> ReceiveAsync()
        {
            var length = new byte[4];
            if (await this.stream.ReadAtLeastAsync(length, 4, false) < 4)
                return null;

            var body = new byte[BitConverter.ToInt32(length)];
            await this.stream.ReadExactlyAsync(body);
            var message = this.formatter.GetIncomingMessage(new MemoryStream(body));
            return (message.MessageTypeCode, ((MemoryStream)message.MessageData).ToArray());
        }

        public void Dispose() => this.client.Dispose();
    }
}
