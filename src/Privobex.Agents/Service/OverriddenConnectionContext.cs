using System.Security;
using Privobex.Agents;
using Privobex.Agents.Connections;

namespace Privobex.Agents.Service
{
    /// <summary>
    /// Copies another context unchanged except for the instance id, which is supplied by the
    /// caller.
    /// </summary>
    internal sealed class OverriddenConnectionContext : IConnectionContext
    {
        public OverriddenConnectionContext(IConnectionContext source, string instanceId)
        {
            this.Product = source.Product;
            this.InstanceId = instanceId;
            this.Isolated = source.Isolated;
            this.UserName = source.UserName;
            // Password is shared with the source context, so disposing either's SecureString
            // affects both.
            this.Password = source.Password;
        }

        public AgentType Product { get; }
        public string InstanceId { get; }
        public bool Isolated { get; }
        public string UserName { get; }
        public SecureString Password { get; }
    }
}
