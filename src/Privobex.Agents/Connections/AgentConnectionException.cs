using System;

namespace Privobex.Agents.Connections
{
    internal sealed class AgentConnectionException : Exception
    {
        public AgentConnectionException()
            : base("Invalid data received from the connection.")
        {
        }
        public AgentConnectionException(string message)
            : base(message)
        {
        }
    }

    internal sealed class AgentDisconnectedEventArgs : EventArgs
    {
        public AgentDisconnectedEventArgs(bool remote)
        {
            this.Remote = remote;
        }

        /// <summary>
        /// True when the peer closed the connection, false when this side ended it.
        /// </summary>
        public bool Remote { get; }
    }
}
