/*
 * Pull-mode listening for the connector: it listens on the configured port and accepts one TCP
 * client at a time. The client must authenticate within five seconds, and is then handed off to
 * process messages and sent a handshake. Dispose cancels the token that stops the loop.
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
        private TcpListener listener;
        private (X509Certificate2 Certificate, AgentConnectionConfig Config) cert;

        /// <summary>
        /// Returns the accepted client, or null when cancellation was signalled or the accept
        /// failed otherwise; a null result ends the pull loop. A socket or security failure
        /// concerns one client, so it is thrown as an IOException and the loop accepts the next.
        /// </summary>
        async Task<PullClientConnection?> WaitOnAcceptAsync()
        {
            var waitToConnect = new CancellationTokenSource();
            // AcceptTcpClientAsync takes no token, so this helper waits for cancellation, marks
            // the local source, and then opens a throwaway loopback connection so that the pending
            // accept returns.
            // The token is read here and not handed to Task.Run, so the helper runs even when
            // Dispose cancels before it starts.
            var pullToken = this.disposeSource.Token;
            var cancelTask = Task.Run(
                async () =>
                {
                    await pullToken.WaitForSignalAsync().ConfigureAwait(false);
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
                }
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
                throw new IOException(ex.Message, ex);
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
                    // A null channel ends the loop.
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
    }
}
