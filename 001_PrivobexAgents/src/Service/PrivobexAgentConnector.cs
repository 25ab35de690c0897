/*
 * Connects this machine to the central server in one of two modes taken from configuration. In
 * pull mode it listens on the configured port and accepts one TCP client at a time. The client
 * must authenticate within five seconds, and is then handed off to process messages and sent a
 * handshake. In push mode it starts a push server and connects out through a push client. Dispose
 * cancels one shared token that stops both paths. The class also resolves product install folders
 * and ends a helper session over a loopback connection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Connections;
using Privobex.Agents.Hosting;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.Agents.Service
{
    internal sealed partial class PrivobexAgentConnector : IDisposable, IMetaPullAgentEnvironment, IMetaAgentEnvironment
    {
        /// <summary>
        /// Every setting, including mode, port and ids, is read through the cert field's Config.
        /// </summary>
        public AgentConnectionConfig Config => this.cert.Config;
        /// <summary>
        /// True only while not disposed and after one of the two connection paths has been set up.
        /// </summary>
        public bool IsStarted => this.disposed == 0 && (this.pullTask != null || this.pushClient != null);
        public void Start()
        {
            // Start can succeed once: Dispose never clears the task or client field, so a later
            // call still throws.
            if (this.pullTask != null || this.pushClient != null)
                throw new InvalidOperationException("Already started.");

            switch (this.Config.ConnectionMode)
            {
                case ConnectionMode.Pull:
                    // The pull loop runs on the thread pool so Start returns at once; its task is
                    // kept for Dispose.
                    this.pullTask = Task.Run(() => this.KeepTryingToConnectAsync(this.pullCancellationToken.Token));
                    break;

                case ConnectionMode.Push:
                    this.pushServer.Start();
                    this.pushClient = new PrivobexAgentPushClient(this);
                    // Push mode blocks until the outgoing connect completes, so a connect failure
                    // surfaces as an exception from Start, which the service logs as fatal.
                    this.pushClient.ConnectAsync(this.pullCancellationToken.Token).GetAwaiter().GetResult();
                    break;

                default:
                    throw new NotSupportedException();
            }
        }
        public void Dispose()
        {
            // The exchange lets only the first caller run the body, even though both the service
            // stop and the worker's stopping callback call Dispose.
            if (Interlocked.Exchange(ref this.disposed, 1) == 1)
                return;

            // Cancelling first wakes the pending accept in WaitOnAcceptAsync and ends the pull
            // loop.
            this.pullCancellationToken.Cancel();

            // If this.pullTask is null, then the service is being fatally terminated before the pull task has even started.
            if (this.pullTask != null)
                this.pullTask.GetBootWaiter().Join();

            if (this.pushClient != null)
                this.pushClient.Dispose();

            // The push server is disposed in either mode.
            this.pushServer.Dispose();
        }

        public string GetAgentRootPath(AgentType agentType)
        {
            // Each known product type maps to its own configuration key; any other value throws
            // ArgumentException.
            string pathKey = agentType switch
            {
                AgentType.Windows => AgentConstants.DefaultWindowsPath_Key,
                AgentType.Linux => AgentConstants.DefaultLinuxPath_Key,
                AgentType.OtterWindows => AgentConstants.DefaultOtterWindowsPath_Key,
                AgentType.OtterLinux => AgentConstants.DefaultOtterLinuxPath_Key,
                _ => throw new ArgumentException()
            };

            // The configuration is loaded on every lookup rather than cached here.
            return AgentConfigurationLoader.ResolvePath(AgentConfigurationLoader.Load()[pathKey]);
        }

        /// <summary>
        /// Returns the accepted client, or null when cancellation was signalled or the accept
        /// failed; a null result ends the pull loop.
        /// </summary>
        async Task<PullClientConnection?> WaitOnAcceptAsync()
        {
            var waitToConnect = new CancellationTokenSource();
            // AcceptTcpClientAsync takes no token, so this helper waits for cancellation, marks
            // the local source, and then opens a throwaway loopback connection so that the pending
            // accept returns.
            var cancelTask = Task.Run(
                async () =>
                {
                    await this.pullCancellationToken.Token.WaitForSignalAsync().ConfigureAwait(false);
                    waitToConnect.Cancel();
                    try
                    {
                        using var killSwitch = new TcpClient(IPAddress.Loopback.AddressFamily);
                        await killSwitch.Client
                            .ConnectAsync(IPAddress.Loopback, this.Config.Port)
                            .ConfigureAwait(false);
                    }
                    catch
                    {
                        // Just a dummy connection, who cares if it fails.
                    }
                },
                this.pullCancellationToken.Token
            );

            try
            {
                var channel = new PullClientConnection(this);

                channel.Client = await this.listener.AcceptTcpClientAsync();

                // A client accepted after cancellation, such as the loopback dummy, is dropped and
                // null is returned.
                if (waitToConnect.IsCancellationRequested)
                {
                    channel.Dispose();
                    return null;
                }

                return channel;
            }
            catch (Exception ex) when (ex.ContainsType(typeof(ObjectDisposedException), typeof(OperationCanceledException)))
            {
                // Intentionally empty; since a new client connection was probably not made.
                return null;
            }
            catch (Exception ex) when (ex.ContainsType(typeof(SocketException), typeof(SecurityException)))
            {
                // Socket and security failures end the wait quietly with null.
                return null;
            }
            catch (Exception ex)
            {
                // Any other failure is logged, and the null result still stops the pull loop.
                Log.Error(ex.Message);
                return null;
            }
        }

        async Task KeepTryingToConnectAsync(CancellationToken cancellationToken)
        {
            // Listening on IPv6Any with DualMode accepts both IPv4 and IPv6 clients on the
            // configured port.
            this.listener = new TcpListener(System.Net.IPAddress.IPv6Any, this.Config.Port) { Server = { DualMode = true } };

            this.listener.Start();

            while (!cancellationToken.IsCancellationRequested)
            {
                // An IOException from one client is ignored and the loop accepts the next client;
                // disposal or cancellation ends the loop.
                try
                {
                    Log.Debug("Waiting for connection...");
                    PullClientConnection? channel = await this.WaitOnAcceptAsync();
                    // A null channel ends the loop, so a single failed accept stops the listener.
                    if (cancellationToken.IsCancellationRequested || channel == null)
                        break;

                    // The write lock is held through authentication and the handshake, so nothing
                    // else writes to the channel before the handshake is sent.
                    using var writeLock = await channel.WriteLock.EnterAsync();

                    await Task.WhenAny(channel.AuthenticateAsync(this.cert.Certificate), Task.Delay(5000)).ConfigureAwait(false);

                    // It wasn't authenticated in time.
                    if (!channel.IsAuthenticated || !channel.IsSigned || !channel.IsEncrypted || !channel.HasWriteLock)
                    {
                        // A channel is kept only if it is authenticated, signed and encrypted and
                        // still holds the write lock; otherwise the loop waits for the next
                        // client.
                        channel.Dispose();
                        continue;
                    }

                    // Message processing runs on its own pool thread for the life of the
                    // connection and disposes the channel when it ends, which frees the loop to
                    // accept again.
                    ThreadPool.QueueUserWorkItem(_ => channel.ProcessIncomingMessagesAsync().ContinueWith(_ => channel.Dispose()));

                    Log.Debug("Sending handshake...");
                    await channel.SendHandshakeAsync(cancellationToken);
                }
                catch (IOException)
                {
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is OperationCanceledException)
                {
                    break;
                }
            }

            // Stopping the listener releases the port once the loop exits.
            this.listener.Stop();
        }
        /// <summary>
        /// Ends one helper session over a loopback connection. It first sets up a messenger with
        /// the configured port and mode, then sends a session-end request; each failure is logged
        /// and the method returns.
        /// </summary>
        public void TerminateSession(int sessionId)
        {
            var connection = new VirtualAgentHostConnection(System.Net.IPAddress.Loopback);
            using var stream = new BufferedStream(connection.GetStream());

            stream.SendMessage(
                new AgentMessageContainer(
                    new InitializeMessengerMessage(this.Config.Port)
                    {
                        IsPushAgent = this.Config.ConnectionMode == ConnectionMode.Push
                    }
                ),
                CancellationToken.None,
                PrivobexLib.UTF8Encoding
            );

            var initResponse = stream.ReceiveFramedMessageAgent(PrivobexLib.UTF8Encoding);
            // Any reply other than messenger success or failure aborts; a failure reply is logged
            // with its product, instance and error.
            if (!(initResponse.Request is InitializeMessengerResponseMessage || initResponse.Request is InitializeMessengerFailureMessage))
            {
                Log.Info("Could not initialize messenger.");
                return;
            }
            else if (initResponse.Request is InitializeMessengerFailureMessage failure)
            {
                Log.Info("Could not initialize messenger for " + failure.AgentType + ", instance id: " + failure.InstanceId + ": " + failure.Error);
                return;
            }

            stream.SendMessage(
                new AgentMessageContainer(new SessionEndMessage(sessionId)),
                CancellationToken.None,
                PrivobexLib.UTF8Encoding
            );

            // The session-end reply is only checked and logged; nothing is retried.
            if (!(stream.ReceiveFramedMessageAgent(PrivobexLib.UTF8Encoding).Request is SessionEndResponseMessage))
                Log.Info("Virtual agent did not terminate session.");
        }
        /// <summary>
        /// Always null here; the pull connection returns the configured default instance instead.
        /// </summary>
        public string? GetDefaultInstanceId() => null;
    }
}
