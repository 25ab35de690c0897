using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// Keeps one virtual host per product and instance, and relays the replies of their worker
    /// processes.
    /// </summary>
    internal sealed class HostedProcessManager
    {
        private readonly Dictionary<VirtualAgentHostKey, VirtualAgentHost> hosts = new Dictionary<VirtualAgentHostKey, VirtualAgentHost>();

        public static HostedProcessManager Instance { get; set; }

        public event EventHandler<CommandResponseEventArgs> ResponseReceived;

        public void EnsureVirtualHost(IConnectionContext context, int sessionId)
        {
            this.GetVirtualHost(context.Product, context.InstanceId).Start(sessionId, context);
        }
        public VirtualAgentHost GetVirtualHost(AgentType agentType, string instanceId)
        {
            // Refuses an instance id that the host's folders cannot take before any host is kept.
            ScopedConfig.FromAgentType(agentType).RootPath(instanceId);
            var key = new VirtualAgentHostKey(agentType, instanceId);
            lock (this.hosts)
            {
                if (!this.hosts.TryGetValue(key, out var host))
                {
                    host = new VirtualAgentHost(agentType, instanceId);
                    this.hosts.Add(key, host);
                }

                return host;
            }
        }
        public void SessionDisconnected(int sessionId)
        {
            VirtualAgentHost[] all;
            lock (this.hosts)
            {
                all = this.hosts.Values.ToArray();
            }

            foreach (var host in all)
                host.DisconnectSession(sessionId);
        }

        internal void OnResponseReceived(CommandResponseEventArgs e) => this.ResponseReceived?.Invoke(this, e);
    }
}
