using System;
using System.IO;
using System.Security.Cryptography;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Turns a message body read from a listener connection into a container, and a reply into
    /// the body to send. A body is the message type code (Int32) followed by the data; protocol
    /// 1000 puts the agent type byte between the two on incoming messages.
    /// </summary>
    internal abstract class MessageFormatter
    {
        public static MessageFormatter CreateStandard(int protocolVersion) => new StandardMessageFormatter(protocolVersion);
        public static MessageFormatter CreateAes(int protocolVersion, byte[] key, byte[] iv) => new AesMessageFormatter(protocolVersion, key, iv);

        public abstract AgentMessageContainer GetIncomingMessage(Stream body);
        public abstract Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData);
    }

    internal class StandardMessageFormatter : MessageFormatter
    {
        private readonly int protocolVersion;

        public StandardMessageFormatter(int protocolVersion = 2000)
        {
            this.protocolVersion = protocolVersion;
        }

        public override AgentMessageContainer GetIncomingMessage(Stream body)
        {
            var reader = new BinaryReader(body);
            var typeCode = reader.ReadInt32();
            var agentType = this.protocolVersion < 2000 ? (AgentType)reader.ReadByte() : AgentType.Meta;

            var data = new MemoryStream();
            body.CopyTo(data);
            data.Position = 0;

            return new AgentMessageContainer(typeCode, data) { AgentType = agentType };
        }
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            var output = new MemoryStream();
            output.Write(BitConverter.GetBytes(messageTypeCode), 0, 4);
            messageData.CopyTo(output);
            output.Position = 0;
            return output;
        }
    }

    /// <summary>
    /// The standard body encrypted with AES-CBC under the listener's key and the IV sent in the
    /// handshake response.
    /// </summary>
    internal sealed class AesMessageFormatter : StandardMessageFormatter
    {
        private readonly byte[] key;
        private readonly byte[] iv;

        public AesMessageFormatter(int protocolVersion, byte[] key, byte[] iv)
            : base(protocolVersion)
        {
            this.key = key;
            this.iv = iv;
        }

        public override AgentMessageContainer GetIncomingMessage(Stream body)
        {
            var encrypted = new MemoryStream();
            body.CopyTo(encrypted);
            using (var aes = this.CreateAes())
                return base.GetIncomingMessage(new MemoryStream(aes.DecryptCbc(encrypted.ToArray(), this.iv)));
        }
        public override Stream GetOutgoingMessageStream(int messageTypeCode, Stream messageData)
        {
            using (var plain = (MemoryStream)base.GetOutgoingMessageStream(messageTypeCode, messageData))
            using (var aes = this.CreateAes())
                return new MemoryStream(aes.EncryptCbc(plain.ToArray(), this.iv));
        }

        private Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Key = this.key;
            return aes;
        }
    }
}
