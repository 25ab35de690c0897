/*
 * Service wrapper that starts the shared agent connector when the service starts and disposes it
 * when the service stops. Startup failures are logged as fatal and not rethrown, and shutdown
 * failures are logged as errors.
 */
using System;
using Privobex.Diagnostics;
using Privobex.WindowsServices;

#nullable disable

namespace Privobex.Agents.Service
{
    internal sealed class AgentService : PrivobexService
    {
        public AgentService()
        {
        }

        public static AgentService Instance { get; } = new AgentService();
        public override string Name => "Privobex Agent";
        protected override void OnStart()
        {
            try
            {
                PrivobexAgentConnector.Instance.Start();
            }
            catch (Exception ex)
            {
                this.LogFatal(ex.Message);
                return;
            }
        }
        protected override void OnStop()
        {
            try
            {
                PrivobexAgentConnector.Instance.Dispose();
            }
            catch (Exception ex)
            {
                Log.Error("Could not dispose of agent connection; " + ex.Message);
            }
        }
    }
}
