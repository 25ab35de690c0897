using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Commands;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Privobex.Agents.Service;
using Privobex.Stubs;
using Xunit;

namespace Privobex.Agents.Tests
{
    public sealed class HostingTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string instanceId = Path.GetRandomFileName();

        public HostingTests()
        {
            AgentServerConfig.Instance = new AgentServerConfig { OtterRootPath = this.root };
            _ = AgentService.Instance;
        }

        public void Dispose()
        {
            AgentService.Instance.Stop();
            AgentServerConfig.Instance = null;
        }

        /// <summary>
        /// A folder holding the stand-in worker, whose program file is AgentWorker.
        /// </summary>
        private static string WorkerFolder()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            foreach (var name in new[] { "AgentWorker", "AgentWorker.dll", "AgentWorker.runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(folder, name));

            return folder;
        }

        /// <summary>
        /// Made on a thread of its own: the test runner would wait for the host's endless clean-up
        /// loop if it started on the test's thread.
        /// </summary>
        private VirtualAgentHost NewHost()
        {
            VirtualAgentHost host = null;
            var thread = new Thread(() => host = HostedProcessManager.Instance.GetVirtualHost(AgentType.Otter, this.instanceId));
            thread.Start();
            thread.Join();
            return host;
        }

        private static UpdateAgentFile Payload(string name, string text, bool gzip = true)
        {
            var data = new MemoryStream();
            if (text != null && !gzip)
                data.Write(Encoding.UTF8.GetBytes(text));
            else if (text != null)
                using (var output = new GZipStream(data, CompressionMode.Compress, true))
                    output.Write(Encoding.UTF8.GetBytes(text));

            data.Position = 0;
            return new UpdateAgentFile { Name = name, Data = data, LastWriteTime = DateTime.UtcNow };
        }

        [Fact]
        public async Task SessionMessageReachesInstalledWorkerAndReplyReturns()
        {
            ListenerTests.StartAgent();
            AgentServerConfig.Instance.OtterRootPath = this.root;
            using var client = new PushClient();
            await client.ConnectAsync("127.0.0.1", 46350);

            foreach (var (code, data) in new[]
            {
                (AgentCommandDispatcher.UpdateAgentCommandCode, MetaRequest.Create(w => MetaRequest.WriteUpdate(w, (byte)AgentType.Otter, this.instanceId, WorkerFolder(), "AgentWorker"))),
                (AgentCommandDispatcher.SetConnectionContextCommand, MetaRequest.Create(w => MetaRequest.WriteContext(w, (byte)AgentType.Otter, this.instanceId)))
            })
            {
                await client.SendAsync(code, data);
                Assert.Contains(" OK ", MetaRequest.Describe((await client.ReceiveAsync()).Value.Data));
            }

            await client.SendAsync(10, MetaRequest.Create(w => w.Write("ping")));
            var reply = MetaRequest.Describe((await client.ReceiveAsync()).Value.Data, true);
            Assert.EndsWith(": PING", reply);
            Assert.Contains(" OK session ", reply);
        }

        [Fact]
        public void UpdateWritesNewVersionFolderAndExtensions()
        {
            var host = this.NewHost();
            var agents = Path.Combine(this.root, this.instanceId, "Agents");
            var extension = Path.Combine(this.root, this.instanceId, "Extensions", "x.upack");

            host.InstallAgentUpdate(new UpdateAgentCommand { Assemblies = [Payload("lib/a.dll", "one")], Extensions = [Payload("x.upack", "ext", false)] });
            Assert.Equal("one", File.ReadAllText(Path.Combine(agents, "bin", "lib", "a.dll")));
            Assert.Equal("ext", File.ReadAllText(extension));

            host.InstallAgentUpdate(new UpdateAgentCommand { Assemblies = [Payload("a.dll", "two")], Extensions = [Payload("x.upack", null)] });
            Assert.Equal("bin1", File.ReadAllText(Path.Combine(agents, ".current")));
            Assert.Equal("two", File.ReadAllText(Path.Combine(agents, "bin1", "a.dll")));
            Assert.False(File.Exists(extension));

            // An update whose version marker cannot be written fails instead of being lost.
            File.Delete(Path.Combine(agents, ".current"));
            Directory.CreateDirectory(Path.Combine(agents, ".current"));
            Assert.Throws<IOException>(() => host.InstallAgentUpdate(new UpdateAgentCommand { Assemblies = [Payload("a.dll", "three")] }));
        }

        [Fact]
        public void UpdateRefusesPathOutsideFolder()
        {
            var host = this.NewHost();
            Assert.Throws<InvalidOperationException>(() => host.InstallAgentUpdate(new UpdateAgentCommand { Assemblies = [Payload("../../escaped.dll", "x")] }));
            Assert.False(File.Exists(Path.Combine(this.root, this.instanceId, "escaped.dll")));
        }

        [Fact]
        public async Task WorkerIsNotSharedWithIsolatedContextOrOtherUser()
        {
            var bin = Path.Combine(this.root, this.instanceId, "Agents", "bin");
            Directory.CreateDirectory(bin);
            foreach (var file in Directory.GetFiles(WorkerFolder()))
                File.Copy(file, Path.Combine(bin, Path.GetFileName(file) == "AgentWorker" ? "Otter.Agent.exe" : Path.GetFileName(file)));
            File.WriteAllText(Path.Combine(this.root, this.instanceId, "Agents", ".current"), "bin");

            var processes = new ConcurrentDictionary<int, HostedProcess>();
            EventHandler<CommandResponseEventArgs> received = (s, e) => processes[e.SessionId] = e.Process;
            HostedProcessManager.Instance.ResponseReceived += received;
            var host = this.NewHost();
            try
            {
                host.Start(4, new Context(isolated: true, userName: null));
                host.Start(1, new Context(isolated: false, userName: null));
                host.Start(2, new Context(isolated: true, userName: null));
                host.Start(3, new Context(isolated: false, userName: Environment.UserName));
                foreach (var sessionId in new[] { 1, 2, 3, 4 })
                    await host.SendMessageAsync(sessionId, new AgentMessageContainer(10, new MemoryStream(MetaRequest.Create(w => w.Write("x")))) { AgentType = AgentType.Otter });

                for (int i = 0; i < 100 && processes.Count < 4; i++)
                    await Task.Delay(50);

                Assert.NotSame(processes[1], processes[2]);
                Assert.NotSame(processes[1], processes[3]);
                Assert.NotSame(processes[1], processes[4]);
            }
            finally
            {
                HostedProcessManager.Instance.ResponseReceived -= received;
                host.Stop(true);
            }
        }

        [Fact]
        public async Task InvalidInstanceAndUnknownProductAreRefusedAndAgentGoesOn()
        {
            Assert.Throws<ArgumentException>(() => ScopedConfig.FromAgentType(AgentType.Otter).RootPath("a" + Path.GetInvalidFileNameChars()[0]));
            Assert.Throws<ArgumentException>(() => ScopedConfig.FromAgentType(AgentType.Meta));

            ListenerTests.StartAgent();
            foreach (var (instanceId, expected) in new[] { ("a/b", " error System.ArgumentException: Invalid instance ID."), ("test", " OK ") })
            {
                using var client = new PushClient();
                await client.ConnectAsync("127.0.0.1", 46350);
                await client.SendAsync(AgentCommandDispatcher.SetConnectionContextCommand, MetaRequest.Create(w => MetaRequest.WriteContext(w, (byte)AgentType.Otter, instanceId)));
                Assert.Contains(expected, MetaRequest.Describe((await client.ReceiveAsync()).Value.Data));
                await Task.Delay(500);
            }
        }

        private sealed class Context(bool isolated, string userName) : IConnectionContext
        {
            public AgentType Product => AgentType.Otter;
            public string InstanceId => null;
            public bool Isolated => isolated;
            public string UserName => userName;
            public SecureString Password => null;
        }
    }
}
