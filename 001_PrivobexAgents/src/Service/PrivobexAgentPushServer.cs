/*
 * Configures the push-mode listener. It wraps each accepted TCP client in a push connection and
 * answers a received handshake with its own. It then hands the channel to that connection's
 * message loop. It reports a five-second handshake timeout and a limit of one concurrent handshake
 * to its base listener, and it logs through the static Log class.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Service
{
    internal sealed partial class PrivobexAgentPushServer : AgentListener<PushClientConnection>
    {
        public override TimeSpan HandshakeTimeout => TimeSpan.FromSeconds(5);
        public override int MaxConcurrentHandshakes => 1;

        protected override void LogDebug(string message) => Log.Debug(message);
        protected override void LogInfo(string message) => Log.Info(message);
        protected override void LogError(string message) => Log.Error(message);

        protected override PushClientConnection CreateConnection(TcpClient tcpClient) => new PushClientConnection(this.environment) { Client = tcpClient };
        protected override Task OnHandshakeReceivedAsync(PushClientConnection channel, CancellationToken cancellationToken) => channel.SendHandshakeAsync(cancellationToken);
        protected override Task ProcessIncomingMessagesAsync(PushClientConnection channel)
        {
            return channel.ProcessIncomingMessagesAsync();
        }
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.pullCancellationToken.Cancel();
                // Disposal cancels the token and blocks on the listener task's stop before the
                // base class cleans up.
                this.StopListenerTask().GetBootWaiter().Join();
            }

            base.Dispose(disposing);
        }
    }
}
