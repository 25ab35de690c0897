/*
 * Identifies an agent host by agent type and instance id. A null instance id and an empty one
 * count as equal, ids compare without regard to case, and the hash follows the same rules so equal
 * keys hash alike.
 */
using System;

namespace Privobex.Agents.Hosting
{
    internal readonly struct VirtualAgentHostKey : IEquatable<VirtualAgentHostKey>
    {
        public VirtualAgentHostKey(AgentType agentType, string instanceId)
        {
            this.AgentType = agentType;
            this.InstanceId = instanceId;
        }

        public AgentType AgentType { get; }
        public string InstanceId { get; }

        public bool Equals(VirtualAgentHostKey other)
        {
            if (this.AgentType != other.AgentType)
                return false;

            return string.Equals(this.InstanceId ?? string.Empty, other.InstanceId ?? string.Empty, StringComparison.OrdinalIgnoreCase);
        }
        public override bool Equals(object obj)
        {
            return obj is VirtualAgentHostKey key && this.Equals(key);
        }
        public override int GetHashCode()
        {
            var h1 = (int)this.AgentType;
            var h2 = StringComparer.OrdinalIgnoreCase.GetHashCode(this.InstanceId ?? string.Empty);

            // Shifts the type value into the top bits and XORs in the string hash. Example: type
            // value 2 becomes 0x20000000. Only the type's low four bits survive the shift.
            return (h1 << 28) ^ h2;
        }
        public override string ToString()
        {
            // Produces "Type" when there is no instance id, otherwise "Type::id".
            if (string.IsNullOrEmpty(this.InstanceId))
                return this.AgentType.ToString();
            else
                return this.AgentType + "::" + this.InstanceId;
        }
    }
}
