using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Service;
using Privobex.Stubs;
using Xunit;

namespace Privobex.Agents.Tests
{
    public sealed class ConnectorTests : IDisposable
    {
        private readonly PullServer server = new PullServer(0);

        public ConnectorTests()
        {
            AgentServerConfig.Instance = new AgentServerConfig
            {
                Connections = { new AgentConnectionConfig { Host = "127.0.0.1", Port = this.server.Port, ReconnectDelay = TimeSpan.FromMilliseconds(100) } },
                OtterRootPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())
            };
            AgentService.Instance.Start();
        }

        public void Dispose()
        {
            AgentService.Instance.Stop();
            AgentServerConfig.Instance = null;
            this.server.Dispose();
        }

        private async Task<Stream> AcceptHandshakeAsync()
        {
            var stream = await this.server.AcceptAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var handshake = await PullServer.ReadFrameAsync(stream);
            Assert.Equal(PrivobexAgentHandshakeMessage.TypeCode, handshake.Value.MessageTypeCode);
            Assert.Equal(AgentConnection.ProtocolGuid.ToByteArray(), handshake.Value.Data.Take(16));
            return stream;
        }

        [Fact]
        public async Task AgentDialsHandshakesAndRedialsAfterDrop()
        {
            var first = await this.AcceptHandshakeAsync();
            first.Dispose();

            using var second = await this.AcceptHandshakeAsync();
        }

        [Fact]
        public async Task CreateSessionAcceptsOnlyKnownProducts()
        {
            using var stream = await this.AcceptHandshakeAsync();

            foreach (var product in new byte[] { 0, 1, 2, 3 })
            {
                await PullServer.WriteFrameAsync(stream, AgentCommandDispatcher.CreateSessionCommand, 0, 0, MetaRequest.Create(w => MetaRequest.WriteContext(w, product, "test")));
                var reply = (await PullServer.ReadFrameAsync(stream)).Value;
                var reader = new BinaryReader(new MemoryStream(reply.Data, 16, reply.Data.Length - 16), new UTF8Encoding(false));

                var known = product == (byte)AgentType.Otter || product == (byte)AgentType.BuildMaster;
                Assert.Equal(known ? 0 : 1, reader.ReadByte());
                if (!known)
                {
                    Assert.Equal(typeof(InvalidOperationException).FullName, reader.ReadString());
                    Assert.Equal($"Invalid product code received for set connection context ({(AgentType)product}).", reader.ReadString());
                }
            }
        }

        [Fact]
        public void DefaultInstanceIdIsHostNameWithInvalidCharactersReplaced()
        {
            using var connector = new PrivobexAgentConnector(new AgentConnectionConfig { Host = "srv/a" + Path.GetInvalidFileNameChars()[0] });
            Assert.Equal("srv_a_", connector.GetDefaultInstanceId());
        }
    }
}
