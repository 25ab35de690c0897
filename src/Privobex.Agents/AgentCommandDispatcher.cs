using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Privobex.Agents.Service;
using Privobex.Serialization;

namespace Privobex.Agents
{
    /// <summary>
    /// Runs the meta commands a server sends to the agent itself. Command data starts with a byte
    /// that is 1 when the sender awaits a reply, followed then by its 16-byte message id; the reply
    /// is that id, a status byte (0 success, 1 error) and the command's result.
    /// </summary>
    internal sealed class AgentCommandDispatcher
    {
        public const int CreateSessionCommand = 1;
        public const int TerminateSessionCommand = 2;
        public const int UpdateAgentCommandCode = 3;
        public const int SetConnectionContextCommand = 5;

        public static AgentCommandDispatcher MetaDispatcher { get; } = new AgentCommandDispatcher();

        /// <summary>
        /// Returns the reply, or null when the sender awaits none; a failing command throws.
        /// </summary>
        public Task<Stream> ExecuteCommandAsync(int messageTypeCode, Stream messageData, IClientConnection channel)
        {
            return Task.Run(() => this.ExecuteCommand(messageTypeCode, messageData, channel));
        }

        /// <summary>
        /// Writes the exception's type name and message.
        /// </summary>
        public static void SerializeException(Exception ex, BinaryWriter writer)
        {
            writer.Write(ex.GetType().FullName);
            writer.Write(ex.Message);
        }

        private Stream ExecuteCommand(int messageTypeCode, Stream messageData, IClientConnection channel)
        {
            messageData.Position = 0;
            var reader = new BinaryReader(messageData, new UTF8Encoding(false));
            var messageId = reader.ReadByte() == 1 ? reader.ReadBytes(16) : null;

            var response = new MemoryStream();
            var writer = new BinaryWriter(response, new UTF8Encoding(false));
            if (messageId != null)
            {
                writer.Write(messageId);
                writer.Write((byte)0);
            }

            var environment = channel.MetaAgentEnvironment;
            switch (messageTypeCode)
            {
                case SetConnectionContextCommand:
                    ((IMetaPushAgentEnvironment)environment).SetConnectionContext(ReadContext(reader));
                    break;

                case CreateSessionCommand:
                    writer.Write(((IMetaPullAgentEnvironment)environment).CreateSession(ReadContext(reader)));
                    break;

                case TerminateSessionCommand:
                    var sessionId = reader.ReadInt32();
                    if (environment is IMetaPullAgentEnvironment pullEnvironment)
                        pullEnvironment.TerminateSession(sessionId);
                    else
                        AgentService.Instance.TerminateSession(sessionId);
                    break;

                case UpdateAgentCommandCode:
                    var host = HostedProcessManager.Instance.GetVirtualHost((AgentType)reader.ReadByte(), reader.ReadNullableString());
                    host.InstallAgentUpdate(UpdateAgentCommand.Read(reader));
                    break;

                default:
                    throw new NotSupportedException($"Unknown meta command {messageTypeCode}.");
            }

            return messageId != null ? response : null;
        }

        /// <summary>
        /// Reads the product (byte), then the instance id, the isolated flag, the user name and
        /// the password, the strings each with a presence byte.
        /// </summary>
        private static IConnectionContext ReadContext(BinaryReader reader)
        {
            var context = new ConnectionContext
            {
                Product = (AgentType)reader.ReadByte(),
                InstanceId = reader.ReadNullableString(),
                Isolated = reader.ReadBoolean(),
                UserName = reader.ReadNullableString()
            };

            var password = reader.ReadNullableString();
            if (password != null)
            {
                context.Password = new SecureString();
                foreach (var c in password)
                    context.Password.AppendChar(c);

                context.Password.MakeReadOnly();
            }

            return context;
        }

        private sealed class ConnectionContext : IConnectionContext
        {
            public AgentType Product { get; set; }
            public string InstanceId { get; set; }
            public bool Isolated { get; set; }
            public string UserName { get; set; }
            public SecureString Password { get; set; }
        }
    }
}
