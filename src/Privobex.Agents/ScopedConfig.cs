using System;
using System.IO;

namespace Privobex.Agents
{
    internal readonly struct ScopedConfig
    {
        private readonly string rootPath;

        public ScopedConfig(string rootPath)
        {
            this.rootPath = rootPath;
        }

        public static ScopedConfig FromAgentType(AgentType agentType)
        {
            var root = agentType switch
            {
                AgentType.Otter => AgentServerConfig.Instance.OtterRootPath,
                AgentType.BuildMaster => AgentServerConfig.Instance.BuildMasterRootPath,
                _ => throw new ArgumentException("Invalid agent type.")
            };

            return new ScopedConfig(root);
        }

        public string RootPath(string instanceId)
        {
            if (string.IsNullOrEmpty(this.rootPath) || string.IsNullOrEmpty(instanceId))
                return instanceId;

            if (instanceId.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ArgumentException("Invalid instance ID.");

            return Path.Combine(this.rootPath, instanceId);
        }
        public string BinariesPath(string instanceId) => Combine(this.RootPath(instanceId), "Agents");
        public string ExtensionsPath(string instanceId) => Combine(this.RootPath(instanceId), "Extensions");
        public string ExtensionsTempPath(string instanceId) => Combine(this.RootPath(instanceId), "ExtensionsTemp");
        public string TempPath(string instanceId) => Combine(this.RootPath(instanceId), "Temp");

        private static string Combine(string path1, string path2) => string.IsNullOrEmpty(path1) ? null : Path.Combine(path1, path2);
    }
}
