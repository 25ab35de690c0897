using System.Security;

namespace Privobex.Agents.Connections
{
    /// <summary>
    /// What a server tells the agent about the sessions it opens: product, instance and account.
    /// </summary>
    internal interface IConnectionContext
    {
        AgentType Product { get; }
        string InstanceId { get; }
        bool Isolated { get; }
        string UserName { get; }
        SecureString Password { get; }
    }

    internal interface IClientConnection
    {
        Hosting.IMetaAgentEnvironment MetaAgentEnvironment { get; }
    }

    /// <summary>
    /// A message that writes itself into the data of an <see cref="AgentMessageContainer"/>.
    /// </summary>
    internal interface IMessage
    {
        int MessageTypeCode { get; }
        void Write(System.IO.BinaryWriter writer);
    }
}
