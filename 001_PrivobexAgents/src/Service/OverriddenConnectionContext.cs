/*
 * A connection context that always reports itself as isolated; its other properties have no
 * setters and keep their default values.
 */
using Privobex.Agents.Connections;

namespace Privobex.Agents.Service
{
    internal sealed class OverriddenConnectionContext : IConnectionContext
    {
        public AgentType Product { get; }
        public string InstanceId { get; } = null!;
        public bool Isolated => true;
        public string? UserName { get; }
        public System.Security.SecureString? Password { get; }
    }
}
