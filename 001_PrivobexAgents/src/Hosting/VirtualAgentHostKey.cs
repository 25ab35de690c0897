/*
 * Identifies a hosted helper by product type and instance id. Two keys with the same pair compare
 * equal and hash alike, so the key works in dictionaries and sets.
 */
using System;
using System.Security.Permissions;

#nullable disable

namespace Privobex.Agents.Hosting
{
    internal readonly struct VirtualAgentHostKey : IEquatable<VirtualAgentHostKey>
    {
        private readonly AgentType agentType;
        private readonly string instanceId;

        public VirtualAgentHostKey(AgentType agentType, string instanceId)
        {
            this.agentType = agentType;
            this.instanceId = instanceId;
        }

        public AgentType AgentType => this.agentType;
        public string InstanceId => this.instanceId;

        public bool Equals(VirtualAgentHostKey other) => this.agentType == other.agentType && this.instanceId == other.instanceId;
        public override bool Equals(object obj) => obj is VirtualAgentHostKey key && this.Equals(key);
        public override int GetHashCode()
        {
            unchecked
            {
                // The product type is multiplied by 269 before it is XORed with the id's hash,
                // which spreads the types apart; unchecked lets the multiply wrap instead of
                // throwing.
                return ((int)this.agentType * 269) ^ this.instanceId.GetHashCode();
            }
        }
        public override string ToString()
        {
            return this.agentType + ":" + this.instanceId;
        }
    }
}
