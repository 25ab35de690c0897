using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// Accepts clients on an address and port. Each client gets a connection from
    /// CreateConnection, must complete its handshake within HandshakeTimeout while at most
    /// MaxConcurrentHandshakes handshakes run, and is then served by ProcessIncomingMessagesAsync.
    /// </summary>
    internal abstract class AgentListener<TConnection> : IDisposable where TConnection : AgentConnection
    {
        private readonly CancellationTokenSource stopSource = new CancellationTokenSource();
        private TcpListener listener;
        private bool disposed;

        protected AgentListener(IPAddress address, int port)
        {
            this.Address = address;
            this.Port = port;
        }

        public IPAddress Address { get; }
        public int Port { get; }
        public abstract TimeSpan HandshakeTimeout { get; }
        public abstract int MaxConcurrentHandshakes { get; }

        public async Task WaitForConnectionsAsync()
        {
            this.listener = new TcpListener(this.Address, this.Port);
            this.listener.Start();
            this.LogInfo($"Listener started on {this.Address}:{this.Port}.");

            using (var handshakes = new SemaphoreSlim(this.MaxConcurrentHandshakes))
            {
                while (!this.stopSource.IsCancellationRequested)
                {
                    TcpClient client;
                    try
                    {
                        client = await this.listener.AcceptTcpClientAsync(this.stopSource.Token).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex.ContainsType(typeof(OperationCanceledException), typeof(ObjectDisposedException)))
                    {
                        break;
                    }
                    catch (SocketException ex)
                    {
                        this.LogError("Error accepting a connection: " + ex.Message);
                        continue;
                    }

                    _ = Task.Run(() => this.HandleClientAsync(client, handshakes));
                }
            }

            this.LogInfo("Listener stopped.");
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected abstract void LogDebug(string message);
        protected abstract void LogInfo(string message);
        protected abstract void LogError(string message);
        protected abstract TConnection CreateConnection(TcpClient tcpClient);
        protected abstract Task OnHandshakeReceivedAsync(TConnection channel, CancellationToken cancellationToken);
        protected abstract Task ProcessIncomingMessagesAsync(TConnection channel);

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed && disposing)
            {
                this.stopSource.Cancel();
                this.listener?.Stop();
                this.disposed = true;
            }
        }

        private async Task HandleClientAsync(TcpClient client, SemaphoreSlim handshakes)
        {
            this.LogDebug($"Connection from {client.Client.RemoteEndPoint}.");
            TConnection channel;
            try
            {
                channel = this.CreateConnection(client);
            }
            catch (Exception ex)
            {
                this.LogError(ex.Message);
                client.Dispose();
                return;
            }

            try
            {
                await handshakes.WaitAsync(this.stopSource.Token).ConfigureAwait(false);
                try
                {
                    using (var timeout = new CancellationTokenSource(this.HandshakeTimeout))
                    {
                        await channel.ReceiveHandshakeAsync(timeout.Token).ConfigureAwait(false);
                        await this.OnHandshakeReceivedAsync(channel, timeout.Token).ConfigureAwait(false);
                    }
                }
                finally
                {
                    handshakes.Release();
                }
            }
            catch (Exception ex)
            {
                this.LogError($"Handshake with {client.Client.RemoteEndPoint} failed: {ex.Message}");
                channel.Dispose();
                return;
            }

            await this.ProcessIncomingMessagesAsync(channel).ConfigureAwait(false);
        }
    }
}
