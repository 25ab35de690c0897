using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Agents.Service;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Privobex.Agents.Tests
{
    public sealed class StartTests : IDisposable
    {
        public void Dispose() => AgentServerConfig.Instance = null;

        [Fact]
        public async Task WorkerStartsListenerFromShippedSettings()
        {
            var worker = new Worker();
            await worker.StartAsync(CancellationToken.None);
            try
            {
                Assert.True(AgentServerConfig.Instance.Listener.Enabled);
                // The worker starts the service on a background thread.
                using var client = new TcpClient();
                for (int i = 0; !client.Connected; i++)
                {
                    try
                    {
                        await client.ConnectAsync(AgentServerConfig.Instance.Listener.Address, AgentServerConfig.Instance.Listener.Port);
                    }
                    catch (SocketException) when (i < 50)
                    {
                        await Task.Delay(100);
                    }
                }
            }
            finally
            {
                await worker.StopAsync(CancellationToken.None);
            }
        }

        [Theory]
        [InlineData("SSL", null, "SSL encryption is specified, but CertificateName is not set.")]
        [InlineData("AES", 0, "AES encryption is specified, but EncryptionKey is not set.")]
        [InlineData("AES", 24, "AES encryption is specified, but EncryptionKey is invalid.")]
        public void StartRefusesBadEncryptionSettings(string mode, int? keyLength, string message)
        {
            AgentServerConfig.Instance = new AgentServerConfig
            {
                Listener = { Enabled = true, Port = 0, EncryptionMode = Enum.Parse<AgentEncryptionMode>(mode), EncryptionKey = keyLength == null ? null : new byte[keyLength.Value] }
            };

            var ex = Assert.Throws<InvalidOperationException>(() => AgentService.Instance.Start());
            Assert.Equal(message, ex.Message);
        }
    }
}
