namespace Privobex.Agents
{
    /// <summary>
    /// The product an agent message belongs to; Meta addresses the agent service itself.
    /// </summary>
    internal enum AgentType : byte
    {
        Meta = 0,
        Otter = 1,
        BuildMaster = 2,
        Windows = BuildMaster
    }
}
