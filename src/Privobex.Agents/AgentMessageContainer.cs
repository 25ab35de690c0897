using System.IO;
using System.Text;
using Privobex.Agents.Connections;

namespace Privobex.Agents
{
    internal sealed class AgentMessageContainer
    {
        public AgentMessageContainer(int messageTypeCode, Stream messageData)
            : this(messageTypeCode, 0, messageData)
        {
        }
        public AgentMessageContainer(int messageTypeCode, int sessionId, Stream messageData)
        {
            this.MessageTypeCode = messageTypeCode;
            this.SessionId = sessionId;
            this.MessageData = messageData;
        }
        public AgentMessageContainer(IMessage message, int sequence)
            : this(message.MessageTypeCode, new MemoryStream())
        {
            this.Sequence = sequence;
            using (var writer = new BinaryWriter(this.MessageData, new UTF8Encoding(false), true))
                message.Write(writer);

            this.MessageData.Position = 0;
        }

        public int MessageTypeCode { get; }
        public Stream MessageData { get; }
        public AgentType AgentType { get; set; }
        public int SessionId { get; }
        public int Sequence { get; }
    }
}
