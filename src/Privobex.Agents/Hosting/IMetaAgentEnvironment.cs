using Privobex.Agents.Connections;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// What the meta commands of a connection act on.
    /// </summary>
    internal interface IMetaAgentEnvironment
    {
        string GetAgentRootPath(AgentType agentType);
    }

    /// <summary>
    /// A connection that a server opened to the agent's listener: one session, whose context the
    /// server sets once.
    /// </summary>
    internal interface IMetaPushAgentEnvironment : IMetaAgentEnvironment
    {
        void SetConnectionContext(IConnectionContext context);
    }

    /// <summary>
    /// A connection the agent opened to a server: the server creates and ends sessions on it.
    /// </summary>
    internal interface IMetaPullAgentEnvironment : IMetaAgentEnvironment
    {
        int CreateSession(IConnectionContext context);
        void TerminateSession(int sessionId);
    }
}
