using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// One agent-protocol connection over a stream; raises Disconnected once when it ends.
    /// </summary>
    internal abstract class AgentConnection : IDisposable
    {
        /// <summary>
        /// The first 16 bytes a client sends to open the agent protocol.
        /// </summary>
        public static readonly Guid ProtocolGuid = new Guid("5b0e3c4e-7d2a-4f61-9a43-2f1c8e6d0b17");
        private int disconnected;

        protected AgentConnection(Stream stream)
        {
            this.Stream = stream;
        }

        public event EventHandler<AgentDisconnectedEventArgs> Disconnected;

        public bool IsConnected { get; protected set; }
        protected Stream Stream { get; set; }

        /// <summary>
        /// Reads the peer's opening handshake; a connection that sends the handshake itself reads
        /// nothing.
        /// </summary>
        public virtual Task ReceiveHandshakeAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected void OnDisconnected(bool remote)
        {
            this.IsConnected = false;
            if (Interlocked.Exchange(ref this.disconnected, 1) == 0)
                this.Disconnected?.Invoke(this, new AgentDisconnectedEventArgs(remote));
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.IsConnected = false;
                this.Stream?.Dispose();
            }
        }
    }
}
