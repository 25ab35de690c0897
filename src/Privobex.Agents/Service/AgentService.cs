/*
 * Runs the agent as a Windows service. The shared Instance's constructor installs a new global
 * HostedProcessManager. OnStart validates the listener settings, starts the optional push
 * listener, then starts one connector per configured connection; OnStop disposes whatever was
 * started.
 */
using System;
using System.Linq;
using Privobex.Agents.Hosting;
using Privobex.Agents.Service;
using Privobex.WindowsServices;

#nullable enable

namespace Privobex.Agents.Service
{
    internal sealed class AgentService : PrivobexService
    {
        private const string DefaultServiceName = "INEDOAGENTSVC";
        /// <summary>
        /// Initialising this property runs the constructor, which replaces
        /// HostedProcessManager.Instance.
        /// </summary>
        public static AgentService Instance { get; } = new AgentService();

        private PrivobexAgentPushServer? server;
        private PrivobexAgentConnector[]? connectors;

        public AgentService()
        {
            HostedProcessManager.Instance = new HostedProcessManager();
        }

        public override string Name
        {
            get { return DefaultServiceName; }
        }

        protected override void OnStart()
        {
            // Validation throws before anything is started, so bad listener settings leave nothing
            // running.
            ValidateConfiguration();

            if (AgentServerConfig.Instance.Listener.Enabled)
            {
                this.server = new PrivobexAgentPushServer(AgentServerConfig.Instance.Listener.Address, AgentServerConfig.Instance.Listener.Port);
                // Not awaited; the listener accepts connections in the background.
                this.server.WaitForConnectionsAsync();
            }

            this.connectors = AgentServerConfig.Instance.Connections.Select(c => new PrivobexAgentConnector(c)).ToArray();

            foreach (var c in this.connectors)
            {
                c.Start();
            }
        }
        protected override void OnStop()
        {
            // The null checks let OnStop run even when the listener or connectors were never
            // created.
            this.server?.Dispose();
            this.server = null;

            if (this.connectors != null)
            {
                foreach (var c in this.connectors)
                {
                    c.Dispose();
                }

                this.connectors = null;
            }
        }

        /// <summary>
        /// Checks only an enabled listener. SSL needs a certificate name, and AES needs a key of 16
        /// or 32 bytes (AES-128 or AES-256); any other mode passes.
        /// </summary>
        private static void ValidateConfiguration()
        {
            var config = AgentServerConfig.Instance;
            if (!config.Listener.Enabled)
                return;

            if (config.Listener.EncryptionMode == AgentEncryptionMode.SSL)
            {
                if (string.IsNullOrWhiteSpace(config.Listener.CertificateName))
                    throw new InvalidOperationException("SSL encryption is specified, but CertificateName is not set.");
            }
            else if (config.Listener.EncryptionMode == AgentEncryptionMode.AES)
            {
                var keyData = config.Listener.EncryptionKey;

                if (keyData is null || keyData.Length == 0)
                    throw new InvalidOperationException("AES encryption is specified, but EncryptionKey is not set.");
                if (keyData.Length != 16 && keyData.Length != 32)
                    throw new InvalidOperationException("AES encryption is specified, but EncryptionKey is invalid.");
            }
        }

        internal void TerminateSession(int sessionId)
        {
            // Requires the push server to exist, which means OnStart ran with the listener
            // enabled.
            this.server!.TerminateSession(sessionId);
        }
    }
}
