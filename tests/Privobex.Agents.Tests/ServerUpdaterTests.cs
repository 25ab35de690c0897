using System.IO;
using Privobex.Agents.Hosting;
using Privobex.Agents.Service;
using Xunit;

namespace Privobex.Agents.Tests
{
    public sealed class ServerUpdaterTests
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        private string Folder(string name, string file = null)
        {
            var path = Path.Combine(this.root, name);
            if (file != null)
            {
                Directory.CreateDirectory(path);
                File.WriteAllText(Path.Combine(path, file), name);
            }

            return path;
        }

        private ServerUpdater Updater() => new ServerUpdater(this.Folder("source"), this.Folder("target"), this.Folder("origin"), this.Folder("backup"), "agent", 1);

        [Fact]
        public void UpdateDeploysSourceAndRollbackRestoresTarget()
        {
            this.Folder("source", "new.txt");
            this.Folder("target", "old.txt");
            using var updater = this.Updater();

            Assert.True(updater.Update());
            Assert.True(File.Exists(Path.Combine(this.root, "backup", "old.txt")));
            Assert.True(File.Exists(Path.Combine(this.root, "target", "new.txt")));
            Assert.True(Directory.Exists(Path.Combine(this.root, "target", "Logs")));
            Assert.True(Directory.Exists(Path.Combine(this.root, "target", "Temp")));

            Assert.True(updater.Rollback());
            Assert.True(File.Exists(Path.Combine(this.root, "target", "old.txt")));
            Assert.True(File.Exists(Path.Combine(this.root, "source", "new.txt")));
        }

        [Fact]
        public void UpdateWithoutSourceFails()
        {
            this.Folder("target", "old.txt");
            using var updater = this.Updater();
            Assert.False(updater.Update());
        }

        [Fact]
        public void HostKeysDifferingOnlyInCaseAreEqual()
        {
            var lower = new VirtualAgentHostKey(AgentType.Otter, "instance");
            var upper = new VirtualAgentHostKey(AgentType.Otter, "INSTANCE");
            Assert.Equal(lower, upper);
            Assert.Equal(lower.GetHashCode(), upper.GetHashCode());
        }
    }
}
