/*
 * Hosts worker processes for one agent type and instance, each linked to the host through its own
 * shared-memory messenger, and routes sessions to them. Every entry point locks the active list
 * and calls GetOrStartProcessInternal, which reuses the worker already holding the session or the
 * shared default, or else launches the executable from the bin folder named in the ".current"
 * marker file. An update writes a new bin folder, rewrites the marker, terminates the running
 * workers and starts a fresh default. A background loop started by the constructor ends idle
 * workers and deletes bin folders that are neither marked nor in use, while the exit callback
 * drops finished processes from the list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Agents.Connections;

#nullable enable

namespace Privobex.Agents.Hosting
{
    internal sealed partial class VirtualAgentHost
    {
        /// <summary>
        /// Matches folder names that are "bin" alone or "bin" followed by digits; group 1 holds the
        /// digits and is empty for plain "bin". Because of IgnoreCase, "BIN12" matches with group
        /// "12".
        /// </summary>
        private static readonly Regex NameRegex = new(@"^bin(?<1>[0-9]*)$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// A worker whose LastUsed is at least this old is terminated by the clean-up loop. The
        /// loop only runs every five minutes, so an idle worker can live for about twenty minutes.
        /// </summary>
        private static readonly TimeSpan StaleAgentTimeout = TimeSpan.FromMinutes(15);
        /// <summary>
        /// Default worker for calls with no session match. It is only assigned to shared workers
        /// (no isolation, no user name) and is cleared when its process exits, goes stale, or
        /// workers are restarted.
        /// </summary>
        private HostedProcess? current;
        /// <summary>
        /// Every worker this host knows about. It is also the lock object guarding both this list
        /// and current, in every method, the exit callback and the clean-up loop.
        /// </summary>
        private readonly List<HostedProcess> active = new();

        public VirtualAgentHost(AgentType agentType, string? instanceId)
        {
            this.AgentType = agentType;
            this.InstanceId = instanceId;
            this.Config = ScopedConfig.FromAgentType(agentType);

            // Not awaited. The method yields before its endless loop, so the constructor returns
            // at once.
            this.CleanStaleAgentsAsync();
        }

        public AgentType AgentType { get; }
        public string? InstanceId { get; }
        public ScopedConfig Config { get; }

        public static string MessengerPrefix { get; } = "Privobex_";
        /// <summary>
        /// Prefix for the shared-memory object when the messenger is created. The worker process is
        /// given only the bare name, which is MessengerPrefix plus a GUID.
        /// </summary>
        private static string MessengerNamespace
        {
            get
            {
                if (!Util.IsWindows)
                    return "/dev/shm/";
                else
                    return @"Global\";
            }
        }

        /// <summary>
        /// Ensures a shared default worker exists without binding any session to it.
        /// </summary>
        public void Start()
        {
            lock (this.active)
            {
                this.GetOrStartProcessInternal(null);
            }
        }
        /// <summary>
        /// Binds the session to a worker running under the connection's identity. An isolated
        /// context never reuses a worker, even one already holding this session, so each call
        /// starts a new process.
        /// </summary>
        public void Start(int sessionId, IConnectionContext connectionContext)
        {
            lock (this.active)
            {
                this.GetOrStartProcessInternal(sessionId, connectionContext);
            }
        }
        /// <summary>
        /// With force false, workers keep running and stay findable by session; only the default is
        /// dropped, so the next sessionless call starts a new one. With force true, every worker is
        /// terminated, and the entries are removed by HandleProcessExited as each process reports
        /// its exit.
        /// </summary>
        public void Stop(bool force)
        {
            lock (this.active)
            {
                if (force)
                {
                    foreach (var p in this.active)
                    {
                        p.Terminate(true);
                    }
                }

                this.current = null;
            }
        }

        /// <summary>
        /// Terminates every worker with Terminate's default argument, then starts a fresh default
        /// from the marked version.
        /// </summary>
        public void Restart()
        {
            lock (this.active)
            {
                foreach (var p in this.active)
                {
                    p.Terminate();
                }

                this.current = null;

                this.GetOrStartProcessInternal(null);
            }
        }

        /// <summary>
        /// The worker is chosen while holding the lock, but the message is posted after the lock is
        /// released, so the send does not hold up other callers.
        /// </summary>
        public Task SendMessageAsync(int sessionId, AgentMessageContainer message)
        {
            HostedProcess process;

            lock (this.active)
            {
                process = this.GetOrStartProcessInternal(sessionId);
                // Null means no version is marked, the executable is missing, or startup failed
                // and the error was swallowed.
                if (process == null)
                    throw new AgentUnavailableException(message.AgentType);
            }

            return process.PostMessageAsync(sessionId, message);
        }

        /// <summary>
        /// Only unbinds the session. The workers keep running until the clean-up loop finds them
        /// idle.
        /// </summary>
        public void DisconnectSession(int sessionId)
        {
            lock (this.active)
            {
                foreach (var p in this.active)
                {
                    p.RemoveSession(sessionId);
                }
            }
        }

        /// <summary>
        /// All the work runs under the lock, so no worker can be started by another call while
        /// files are being written or the marker is changing.
        /// </summary>
        internal void InstallAgentUpdate(Commands.UpdateAgentCommand update)
        {
            lock (this.active)
            {
                if (update.Assemblies != null && update.Assemblies.Length > 0)
                {
                    var bp = Config.BinariesPath(InstanceId);
                    Directory.CreateDirectory(bp);
                    // Collects the version number of each existing bin folder, using null for
                    // plain "bin".
                    var currentVersions = Directory.EnumerateDirectories(bp, "bin*", SearchOption.TopDirectoryOnly)
                                .Select(d => (d, m: NameRegex.Match(Path.GetFileName(d))))
                                .Where(a => a.m.Success)
                                .Select(a => (path: a.d, version: a.m.Groups[1]?.Value))
                                .Select(a => string.IsNullOrEmpty(a.version) ? null : (int?)int.Parse(a.version))
                                .ToList();

                    var nextName = "bin";
                    // Worked examples: folders "bin" and "bin2" give {null, 2}, Max is 2, so the
                    // name is "bin3". Only "bin" gives Max null, so the name is "bin1". No plain
                    // "bin" folder at all (for example only "bin3") gives "bin".
                    if (currentVersions.Contains(null))
                    {
                        nextName = "bin" + ((currentVersions.Max() ?? 0) + 1);
                    }

                    // CreateDirectory succeeds if the folder already exists, and File.Create below
                    // overwrites any file with the same name.
                    var fullPath = Path.Combine(bp, nextName);
                    Directory.CreateDirectory(fullPath);

                    foreach (var file in update.Assemblies)
                    {
                        // Converts both slash kinds to the platform separator, then rejects any
                        // name that resolves outside the version folder.
                        var filePath = CombineWithinDirectory(fullPath, file.Name.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar));

                        var fileDir = Path.GetDirectoryName(filePath);
                        if (!Directory.Exists(fileDir))
                            Directory.CreateDirectory(fileDir);

                        // Assembly data arrives gzip-compressed and is inflated while copying.
                        // Extension data below is copied as-is.
                        using (var fs = File.Create(filePath))
                        using (var gs = new System.IO.Compression.GZipStream(file.Data, System.IO.Compression.CompressionMode.Decompress))
                        {
                            gs.CopyTo(fs);
                        }
                        // Keeps the sender's timestamp instead of the time the file was written.
                        File.SetLastWriteTimeUtc(filePath, file.LastWriteTime);
                    }

                    // The marker is written only after every file is in place. If an earlier step
                    // throws, the old marker still points at the previous version.
                    this.SetCurrentAgentName(nextName);
                }
                if (update.Extensions != null && update.Extensions.Length > 0)
                {
                    var ep = Config.ExtensionsPath(InstanceId);
                    Directory.CreateDirectory(ep);

                    foreach (var file in update.Extensions)
                    {
                        var fileName = CombineWithinDirectory(ep, file.Name);
                        // Null or empty data means the extension is removed. File.Delete does not
                        // throw for a file that does not exist.
                        if (file.Data == null || file.Data.Length == 0)
                        {
                            File.Delete(fileName);
                        }
                        else
                        {
                            // Disposing strm closes the incoming extension stream. The assembly
                            // streams above are closed by disposing the GZipStream.
                            using (var strm = file.Data)
                            using (var fs = File.Create(fileName))
                            {
                                strm.CopyTo(fs);
                            }
                            File.SetLastWriteTimeUtc(fileName, file.LastWriteTime);
                        }
                    }
                }

                // Old workers stay listed until their exit callbacks remove them, and while they
                // are listed the clean-up loop keeps their bin folders.
                foreach (var p in this.active)
                {
                    p.Terminate(false);
                }

                this.current = null;
                this.GetOrStartProcessInternal(null);
            }
        }

        /// <summary>
        /// Returns the absolute path of relativePath under baseDirectory, or throws if it resolves
        /// outside the base or to the base itself. Example: base /a/ext with "../x.dll" resolves to
        /// /a/x.dll and fails the prefix test; "" resolves to /a/ext/, whose length equals the
        /// base, so it also throws.
        /// </summary>
        private static string CombineWithinDirectory(string baseDirectory, string relativePath)
        {
            var fullBase = Path.GetFullPath(baseDirectory);
            // The trailing separator stops a sibling folder such as /a/extra from passing the
            // prefix test for /a/ext.
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                fullBase += Path.DirectorySeparatorChar;

            var fullPath = Path.GetFullPath(Path.Combine(fullBase, relativePath));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) || fullPath.Length == fullBase.Length)
                throw new InvalidOperationException("File name '" + relativePath + "' does not resolve to a path inside the target directory.");

            return fullPath;
        }

        private HostedProcess GetOrStartProcessInternal(int? sessionId, IConnectionContext? connectionContext = null)
        {
            // Starts from the default worker; a worker that already holds the session replaces it.
            var currentProcess = this.current;

            if (sessionId != null)
            {
                foreach (var p in this.active)
                {
                    if (p.HasSession(sessionId.Value))
                    {
                        currentProcess = p;
                        break;
                    }
                }
            }

            // Isolated contexts are rejected here no matter what the worker is.
            if (connectionContext != null && currentProcess != null && (connectionContext.Isolated || !string.Equals(currentProcess.UserName, connectionContext.UserName, StringComparison.OrdinalIgnoreCase)))
            {
                // can't reuse this, even though it's the current process, since was started w/ different user name
                currentProcess = null;
            }

            if (currentProcess == null)
            {
                // A missing or invalid marker leaves currentProcess null, so null is returned.
                var currentName = this.GetCurrentAgentName();
                if (!string.IsNullOrEmpty(currentName))
                {
                    var exe = Path.Combine(Config.BinariesPath(InstanceId), currentName, this.AgentType + ".Agent.exe");
                    // Returns before anything is registered or assigned as the default.
                    if (!File.Exists(exe))
                        return null;

                    // A Win32Exception with a connection context becomes an impersonation error
                    // naming the user. Any other failure returns null, except for an isolated
                    // context with no user name, where the exception propagates.
                    try
                    {
                        if (connectionContext == null)
                        {
                            currentProcess = this.StartProcess(exe, this.AgentType, sessionId, currentName);
                        }
                        else
                        {
                            // The only caller that passes a context, Start(int,
                            // IConnectionContext), always supplies a session id.
                            currentProcess = this.StartProcess(exe, connectionContext, sessionId.Value, currentName);
                        }
                    }
                    catch (System.ComponentModel.Win32Exception ex) when (connectionContext != null)
                    {
                        throw new AgentImpersonationException(connectionContext.UserName, ex.Message);
                    }
                    catch when (connectionContext == null || !connectionContext.Isolated || !string.IsNullOrEmpty(connectionContext.UserName))
                    {
                        // ignore errors on startup, let them happen on the command
                        return null;
                    }
                }

                // Only the first started worker that any session may share becomes the default;
                // isolated and user-specific workers never do.
                if (this.current == null && (connectionContext == null || (!connectionContext.Isolated && string.IsNullOrEmpty(connectionContext.UserName))))
                {
                    this.current = currentProcess;
                }
            }

            // Registers the session, so later calls with the same id find this worker before the
            // default.
            if (currentProcess != null && sessionId != null)
                currentProcess.AddSession(sessionId.Value);

            return currentProcess;
        }
        /// <summary>
        /// Creates a 1 MiB messenger named by the prefix plus a 32-character hex GUID, then
        /// launches the executable and passes it the bare name.
        /// </summary>
        private HostedProcess StartProcess(string fileName, AgentType agentType, int? sessionId, string binaryPath)
        {
            var messengerName = MessengerPrefix + Guid.NewGuid().ToString("N");
            var messenger = SharedMemoryMessenger.Create(MessengerNamespace + messengerName, 1024 * 1024, null);

            // The inner catch disposes the process if wrapping or listing it fails. The outer
            // catch disposes the messenger on any failure, including a failed launch. Both
            // rethrow.
            try
            {
                SlimProcess process = null;

                try
                {
                    process = SlimProcess.Start(
                        fileName,
                        messengerName,
                        this.HandleProcessExited,
                        this.Config,
                        null,
                        null,
                        this.InstanceId
                    );

                    var hostedProcess = new HostedProcess(process, agentType, sessionId, messenger, binaryPath);
                    this.active.Add(hostedProcess);

                    return hostedProcess;
                }
                catch
                {
                    process?.Dispose();
                    throw;
                }
            }
            catch
            {
                messenger?.Dispose();
                throw;
            }
        }
        /// <summary>
        /// Same steps as the sessionless overload, but the messenger gets the user name and the
        /// process runs with the context's credentials. The worker records isolation and user name,
        /// so later routing can compare them.
        /// </summary>
        private HostedProcess StartProcess(string fileName, IConnectionContext connectionContext, int sessionId, string binaryPath)
        {
            var messengerName = MessengerPrefix + Guid.NewGuid().ToString("N");
            var messenger = SharedMemoryMessenger.Create(MessengerNamespace + messengerName, 1024 * 1024, connectionContext.UserName);

            try
            {
                SlimProcess process = null;

                try
                {
                    process = SlimProcess.Start(
                        fileName,
                        messengerName,
                        this.HandleProcessExited,
                        this.Config,
                        connectionContext.UserName,
                        connectionContext.Password,
                        this.InstanceId
                    );

                    // The worker is tagged with the context's product rather than the host's
                    // AgentType.
                    var hostedProcess = new HostedProcess(process, connectionContext.Product, sessionId, messenger, binaryPath, connectionContext.Isolated, connectionContext.UserName);
                    this.active.Add(hostedProcess);

                    return hostedProcess;
                }
                catch
                {
                    process?.Dispose();
                    throw;
                }
            }
            catch
            {
                messenger?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Takes the same lock as every other entry point, because it changes the shared list and
        /// the default.
        /// </summary>
        private void HandleProcessExited(SlimProcess process)
        {
            lock (this.active)
            {
                foreach (var p in this.active)
                {
                    if (p.Process == process)
                    {
                        // Each matching entry is released before every match is removed from the
                        // list.
                        p.ReleaseAndTerminateProcess();
                    }
                }

                this.active.RemoveAll(p => p.Process == process);
                if (this.current?.Process == process)
                {
                    this.current = null;
                }

            }
        }

        /// <summary>
        /// Returns null when the marker is missing or its text is not a bin folder name. A
        /// FileNotFoundException from a marker deleted after the check is also treated as missing;
        /// other read errors propagate.
        /// </summary>
        private string GetCurrentAgentName()
        {
            var dataFile = Path.Combine(Config.BinariesPath(InstanceId), ".current");

            if (File.Exists(dataFile))
            {
                try
                {
                    var name = File.ReadAllText(dataFile);
                    if (NameRegex.IsMatch(name))
                        return name;
                }
                catch (FileNotFoundException)
                {
                }
            }

            return null;
        }
        private void SetCurrentAgentName(string name)
        {
            var dataFile = Path.Combine(Config.BinariesPath(InstanceId), ".current");

            try
            {
                // Overwrites the whole marker with just the folder name.
                File.WriteAllText(dataFile, name);
            }
            catch (Exception ex)
            {
                // An unmarked version would never start and would be deleted by the clean-up, so
                // the update fails instead.
                throw new IOException("Could not mark " + name + " as the current agent version.", ex);
            }
        }

        /// <summary>
        /// Runs forever. Each pass first ends idle workers under the lock, then deletes unused
        /// version folders, then waits five minutes.
        /// </summary>
        private async void CleanStaleAgentsAsync()
        {
            await Task.Yield();

            while (true)
            {
                var now = DateTime.UtcNow;

                lock (this.active)
                {
                    var removeList = new List<HostedProcess>();

                    foreach (var p in this.active)
                    {
                        try
                        {
                            // Example: LastUsed 10:00 and now 10:16 gives 16 minutes, which is at
                            // least 15, so the worker is terminated.
                            if (now - p.LastUsed < StaleAgentTimeout)
                                continue;

                            // These entries leave the list here directly, without waiting for the
                            // exit callback.
                            p.Terminate();
                            removeList.Add(p);
                        }
                        catch
                        {
                            // clean up in next loop
                            removeList.Add(p);
                        }
                    }

                    foreach (var p in removeList)
                    {
                        this.active.Remove(p);
                    }

                    // Dropping the default makes the next sessionless call start a new worker.
                    if (removeList.Contains(this.current))
                        this.current = null;
                }


                var executionPath = Config.BinariesPath(InstanceId);

                if (!string.IsNullOrEmpty(executionPath))
                {
                    try
                    {
                        // This local shadows the field and holds the marker name, so the marked
                        // folder is never deleted. With no valid marker, every bin folder not used
                        // by a listed worker is deleted.
                        var current = this.GetCurrentAgentName();
                        var otherVersions = Directory.EnumerateDirectories(Config.BinariesPath(InstanceId))
                                    .Where(d => NameRegex.IsMatch(Path.GetFileName(d)) && !string.Equals(current, Path.GetFileName(d), StringComparison.OrdinalIgnoreCase))
                                    .ToList();

                        foreach (var dir in otherVersions)
                        {
                            var name = Path.GetFileName(dir);
                            var isActive = false;
                            lock (this.active)
                            {
                                foreach (var p in this.active)
                                {
                                    // BinaryPath holds the folder name such as "bin3", not a full
                                    // path, and is compared without regard to case.
                                    if (string.Equals(p.BinaryPath, name, StringComparison.OrdinalIgnoreCase))
                                    {
                                        isActive = true;
                                        break;
                                    }
                                }

                                // The check and the delete happen in one hold of the lock, so the
                                // list cannot gain a worker for this folder in between.
                                if (!isActive)
                                {
                                    try
                                    {
                                        Directory.Delete(dir, true);
                                    }
                                    catch
                                    {
                                        // ignore errors, maybe in use
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignore errors
                    }
                }

                // ConfigureAwait(false) lets the next pass continue on a thread-pool thread.
                await Task.Delay(TimeSpan.FromMinutes(5)).ConfigureAwait(false);
            }
        }
    }
}
