using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Diagnostics;

#nullable disable

namespace Privobex.Agents.Hosting
{
    internal sealed partial class VirtualAgentHost
    {
        private SlimProcess agentProcess;
        private Task terminateTask = Task.CompletedTask;
        private bool disposed;

        public void Dispose() => this.Stop(true);
        private Task SendMessageAsync(int sessionId, IMessage message) => this.SendMessageAsync(sessionId, new AgentMessageContainer(message, 0));

        async void RestartInternalAsync()
        {
            await Task.Yield();

            this.LogInfo("Restarting...");

            this.Stop(false);
            try
            {
                await this.terminateTask.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // The process is killed below.
                this.LogWarning("Process did not terminate: " + ex.Message);
            }
            this.Dispose();

            this.LogInfo("Process terminated");

            this.agentProcess = null;

            this.Start();

            this.LogInfo("Process restarted");
        }
        private async Task TerminateAsync()
        {
            this.disposed = true;

            if (this.agentProcess == null)
                return;

            await this.SendMessageAsync(0, new ShutdownMessage()).ConfigureAwait(false);

            if (!this.agentProcess.WaitForExit(3000))
            {
                this.LogWarning("Requested termination, but new agent is not responding; terminating process.");
                this.agentProcess.Kill();

                if (!this.agentProcess.WaitForExit(5000))
                    throw new InvalidOperationException("An agent could not be terminated after 5 seconds.");
            }
#if NET5_0
            this.agentProcess.Dispose();
#else
            this.agentProcess.Close();
#endif
        }
    }
}
