using System;
using System.Diagnostics;
using System.IO;
using System.Security;

namespace Privobex.Agents.Hosting
{
    /// <summary>
    /// A started worker process that reports its exit.
    /// </summary>
    internal sealed class SlimProcess : IDisposable
    {
        private readonly Process process;

        private SlimProcess(Process process)
        {
            this.process = process;
        }

        /// <summary>
        /// Starts a worker with the messenger name and its instance's root path as arguments.
        /// </summary>
        public static SlimProcess Start(string fileName, string messengerName, Action<SlimProcess> exited, ScopedConfig config, string userName, SecureString password, string instanceId)
        {
            return Start(
                new SlimProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = { messengerName, config.RootPath(instanceId) ?? string.Empty },
                    Exited = exited,
                    UserName = userName,
                    Password = password
                }
            );
        }
        public static SlimProcess Start(SlimProcessStartInfo info)
        {
            // An installed file carries no execute permission until it is started the first time.
            if (!Util.IsWindows)
                File.SetUnixFileMode(info.FileName, File.GetUnixFileMode(info.FileName) | UnixFileMode.UserExecute);

            var startInfo = new ProcessStartInfo(info.FileName) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(info.FileName) };
            foreach (var argument in info.Arguments)
                startInfo.ArgumentList.Add(argument);

            // A password is taken on Windows only; elsewhere a service running as root starts the
            // worker as the user directly.
            if (info.UserName != null)
                startInfo.UserName = info.UserName;
            if (info.Password != null)
                startInfo.Password = info.Password;

            var slim = new SlimProcess(new Process { StartInfo = startInfo, EnableRaisingEvents = true });
            if (info.Exited != null)
                slim.process.Exited += (s, e) => info.Exited(slim);

            slim.process.Start();
            return slim;
        }

        public void Kill()
        {
            try
            {
                this.process.Kill(true);
            }
            catch (InvalidOperationException)
            {
                // already exited
            }
        }
        public bool WaitForExit(int milliseconds) => this.process.WaitForExit(milliseconds);
        public void Close() => this.process.Close();
        public void Dispose() => this.process.Dispose();
    }
}
