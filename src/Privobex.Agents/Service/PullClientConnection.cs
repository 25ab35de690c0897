/*
 * A pull-mode channel accepted by the connector. After authentication it sends the agent's
 * handshake, which carries the agent version. For peers other than loopback, the handshake also
 * carries the configured id and the public key expected from the server.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Privobex.IO;

namespace Privobex.Agents.Service
{
    internal class PullClientConnection : PullAgentConnection, IClientConnection
    {
        public PullClientConnection(Stream stream, IMetaPullAgentEnvironment environment) : base(stream, environment)
        {
        }
        public PullClientConnection(IMetaPullAgentEnvironment environment) : base(null, environment)
        {
        }

        public AgentConnectionConfig Config => ((PrivobexAgentConnector)this.environment).Config;
        IMetaAgentEnvironment? IClientConnection.MetaAgentEnvironment => base.environment;

        public async Task SendHandshakeAsync(CancellationToken cancellationToken)
        {
            var ip = ((IPEndPoint)this.Client!.Client.LocalEndPoint).Address;

            // Loopback is judged by the local endpoint address; either the IPv4 or the IPv6
            // loopback address counts.
            var isLoopback = ip.Equals(IPAddress.Loopback) || ip.Equals(IPAddress.IPv6Loopback);

            // On loopback, both the id and the expected key are left at their default, so a local
            // connection is sent neither value.
            var optionalKey = isLoopback ? default : this.Config.Id;
            var expectation = isLoopback ? default : this.expectation?.ExpectedPeerCertificate.GetPublicKeyString();

            var handshakeMessage = new PrivobexAgentHandshakeMessage(optionalKey)
            {
                Version = AssemblyInfo.ReadVersion(this.environment.GetAgentRootPath(AgentType.Windows)),
                ExpectedServerPublicKey = expectation
            };

            await this.WriteMessageAsync(
                this.WriteLock.Token,
                new AgentMessageContainer(handshakeMessage, ++this.nextSequence),
                true,
                cancellationToken
            ).ConfigureAwait(false);
        }

        public string GetDefaultInstanceId() => this.Config.DefaultInstance;
    }
}
