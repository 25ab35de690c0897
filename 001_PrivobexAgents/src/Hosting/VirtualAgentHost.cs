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
        public static string MessengerPrefix => "-messengerPrefix=";

        public AgentType AgentType { get; }
        public string InstanceId { get; }
        public ScopedConfig Config { get; }

        public void Start(int sessionId, IConnectionContext connectionContext)
        {
            var sb = new StringBuilder(@"/VIRTUALHOST ");
            if (this.environment.Config.ConnectionMode == ConnectionMode.Push)
                sb.Append("/PUSH ");

            sb.AppendFormat(
                "/PORT={0} \"-installRoot={1}\" \"-productId={2}\" messengerPrefix= \"-instanceId={3}\" -isolated",
                this.Config.Port,
                this.environment.GetAgentRootPath(this.AgentType).TrimEnd('/', '\\'),
                this.AgentType,
                this.InstanceId
            );

            var isolation = PrivobexLib.TryParseEnum<IsolationType>(this.executionPolicy.IsolationType) ?? IsolationType.None;
            bool targetAppHost = connectionContext.UserName != null && (isolation == IsolationType.ImpersonateOnly || isolation == IsolationType.AppDomain);

            var exePath = targetAppHost ? this.appHostPath : this.hostPath;
            var fileName = targetAppHost ? this.appHostName : this.hostName;
            var fullPath = Path.Combine(exePath, fileName);
            if (targetAppHost)
            {
                if (!File.Exists(fullPath))
                {
                    targetAppHost = false;
                    exePath = this.hostPath;
                    fileName = this.hostName;
                    fullPath = Path.Combine(exePath, fileName);
                    this.LogError($"Configured isolation type is {isolation}, but {this.appHostName} not found; defaulting to no isolation.");
                }
            }

            Log.Info($"Starting {fullPath} {sb}");

            var slimInfo = new SlimProcessStartInfo
            {
                FileName = fullPath,
                Arguments = { sb.ToString() },
                Exited = this.Agent_Exited
            };

            if (targetAppHost)
            {
                slimInfo.UserName = connectionContext.UserName;
                slimInfo.Password = connectionContext.Password;
            }

            this.agentProcess = SlimProcess.Start(slimInfo);
        }
        public void Stop(bool force)
        {
            if (this.agentProcess == null || this.disposed)
                return;

            this.LogDebug("Process ID: " + this.agentProcess.Id);
            if (force)
            {
                this.agentProcess.Kill();
                this.terminateTask = Task.FromResult(0);
            }
            else
            {
                this.terminateTask = this.TerminateAsync();
            }
        }
        public void Restart()
        {
            this.RestartInternalAsync();
        }
        public Task SendMessageAsync(int sessionId, AgentMessageContainer message)
        {
            return this.messenger.PostMessageAsync(sessionId, message);
        }
        public void DisconnectSession(int sessionId)
        {
            this.messenger.DisconnectSession(sessionId);
        }

        async void RestartInternalAsync()
        {
            await Task.Yield();

            this.LogInfo("Restarting...");

            this.Stop(false);
            await this.terminateTask.ConfigureAwait(false);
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

            await this.SendMessageAsync(0, new ShutdownMessageMessage()).ConfigureAwait(false);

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
