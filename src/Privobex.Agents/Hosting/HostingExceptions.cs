using System;
using System.IO;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Hosting
{
    internal sealed class AgentUnavailableException : Exception
    {
        public AgentUnavailableException(AgentType agentType)
            : base($"No {agentType} agent is installed or it could not be started.")
        {
        }
    }

    internal sealed class AgentImpersonationException : Exception
    {
        public AgentImpersonationException(string userName, string message)
            : base($"Could not start the agent as {userName}: {message}")
        {
        }
    }

    /// <summary>
    /// A reply that a worker process sent for a session.
    /// </summary>
    internal sealed class CommandResponseEventArgs : EventArgs
    {
        public CommandResponseEventArgs(HostedProcess process, int messageId, int sessionId, Stream data)
        {
            this.Process = process;
            this.MessageId = messageId;
            this.SessionId = sessionId;
            this.Data = data;
        }

        public HostedProcess Process { get; }
        /// <summary>
        /// The message type code of the reply.
        /// </summary>
        public int MessageId { get; }
        public int SessionId { get; }
        public Stream Data { get; }
    }

    /// <summary>
    /// Sent to a worker in session 0 to ask it to exit.
    /// </summary>
    internal sealed class ShutdownMessage : IMessage
    {
        public const int TypeCode = -2;

        public int MessageTypeCode => TypeCode;

        public void Write(BinaryWriter writer)
        {
        }
    }
}
