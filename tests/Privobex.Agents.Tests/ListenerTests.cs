using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Privobex.Agents.Service;
using Privobex.Stubs;
using Xunit;

namespace Privobex.Agents.Tests
{
    public sealed class ListenerTests : IDisposable
    {
        private const int Port = 46350;

        public void Dispose()
        {
            AgentService.Instance.Stop();
            AgentServerConfig.Instance = null;
        }

        internal static void StartAgent(Action<AgentListenerConfig> configure = null)
        {
            var config = new AgentServerConfig { Listener = { Enabled = true, Port = Port }, OtterRootPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) };
            configure?.Invoke(config.Listener);
            AgentServerConfig.Instance = config;
            AgentService.Instance.Start();
        }

        private static byte[] SetContextRequest() => MetaRequest.Create(w => MetaRequest.WriteContext(w, (byte)AgentType.Otter, "test"));

        [Fact]
        public async Task ServerSetsContextAndAgentEndsSession()
        {
            StartAgent();
            using var client = new PushClient();
            await client.ConnectAsync("127.0.0.1", Port, 1000, 1000);

            // Protocol 1000 names the agent type (Meta) in front of each message's data.
            var request = SetContextRequest();
            await client.SendAsync(AgentCommandDispatcher.SetConnectionContextCommand, [(byte)AgentType.Meta, .. request]);
            var reply = await client.ReceiveAsync();
            Assert.Equal(0, reply.Value.MessageTypeCode);
            Assert.Equal(request.Skip(1).Take(16).Append((byte)0), reply.Value.Data);

            AgentService.Instance.TerminateSession(client.ResponseValue);
            Assert.Null(await client.ReceiveAsync());
        }

        [Theory]
        [InlineData(3000, null)]
        [InlineData(2000, "192.0.2.1")]
        public async Task ListenerRefusesClient(int version, string allowedAddress)
        {
            StartAgent(l => l.AllowedAddresses = allowedAddress == null ? new List<IPAddress>() : [IPAddress.Parse(allowedAddress)]);
            using var client = new PushClient();
            await Assert.ThrowsAnyAsync<IOException>(() => client.ConnectAsync("127.0.0.1", Port, version, version));
        }

        [Fact]
        public async Task AesConnectionExchangesMessages()
        {
            var key = RandomNumberGenerator.GetBytes(32);
            StartAgent(l => { l.EncryptionMode = AgentEncryptionMode.AES; l.EncryptionKey = key; });
            using var client = new PushClient();
            await client.ConnectAsync("127.0.0.1", Port, aesKey: key);

            var request = SetContextRequest();
            await client.SendAsync(AgentCommandDispatcher.SetConnectionContextCommand, request);
            var reply = await client.ReceiveAsync();
            Assert.Equal(1, client.EncryptionMode);
            Assert.Equal(request.Skip(1).Take(16).Append((byte)0), reply.Value.Data);
        }

        [Fact]
        public async Task WriterSendsInPostingOrderAndDropsWaitingMessageOnDispose()
        {
            var sent = new List<int>();
            using var writer = new SynchronizedMessageWriter(async m =>
            {
                await Task.Delay(m.MessageTypeCode % 3);
                sent.Add(m.MessageTypeCode);
            });

            var posts = Enumerable.Range(1, 20).Select(i => writer.PostMessageAsync(new AgentMessageContainer(i, Stream.Null))).ToArray();
            await Task.WhenAll(posts).WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(Enumerable.Range(1, 20), sent);

            // A message still waiting for its turn when the writer is disposed is dropped.
            var gate = new TaskCompletionSource();
            var blocked = new SynchronizedMessageWriter(async m => { await gate.Task; sent.Add(m.MessageTypeCode); });
            blocked.PostMessage(new AgentMessageContainer(21, Stream.Null));
            blocked.PostMessage(new AgentMessageContainer(22, Stream.Null));
            blocked.Dispose();
            gate.SetResult();
            await Task.Delay(100);
            Assert.Equal(Enumerable.Range(1, 21), sent);
        }
    }
}
