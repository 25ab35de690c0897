using System;
using System.IO;
using Privobex.Serialization;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// The first message an agent sends on a connection it opened: the protocol GUID, the agent's
    /// id (or none), its version and the public key it expects from the server (or none).
    /// </summary>
    internal sealed class PrivobexAgentHandshakeMessage : IMessage
    {
        public const int TypeCode = -1;

        public PrivobexAgentHandshakeMessage(string agentId)
        {
            this.AgentId = agentId;
        }

        public int MessageTypeCode => TypeCode;
        public string AgentId { get; }
        public Version Version { get; set; }
        public string ExpectedServerPublicKey { get; set; }

        public void Write(BinaryWriter writer)
        {
            writer.Write(AgentConnection.ProtocolGuid.ToByteArray());
            writer.WriteNullableString(this.AgentId);
            writer.Write(this.Version.ToString());
            writer.WriteNullableString(this.ExpectedServerPublicKey);
        }
    }
}
