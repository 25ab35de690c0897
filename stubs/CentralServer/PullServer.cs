/*
 * Stand-in for a central server that the agent's connector dials: it accepts the agent and
 * exchanges frames of length, message type code, session id, agent type and data.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Privobex.Stubs
{
    public sealed class PullServer : IDisposable
    {
        private readonly TcpListener listener;

        public PullServer(int port)
        {
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
        }

        public int Port => ((IPEndPoint)this.listener.LocalEndpoint).Port;

        public async Task<Stream> AcceptAsync() => (await this.listener.AcceptTcpClientAsync()).GetStream();

        public static async Task WriteFrameAsync(Stream stream, int messageTypeCode, int sessionId, byte agentType, byte[] data)
        {
            var frame = new MemoryStream();
            var writer = new BinaryWriter(frame);
            writer.Write(data.Length + 9);
            writer.Write(messageTypeCode);
            writer.Write(sessionId);
            writer.Write(agentType);
            writer.Write(data);
            await stream.WriteAsync(frame.ToArray());
        }

        /// <summary>
        /// Reads the next frame, or returns null when the agent has closed the connection.
        /// </summary>
        public static async Task<(int MessageTypeCode, int SessionId, byte[] Data)?> ReadFrameAsync(Stream stream)
        {
            var header = new byte[13];
            if (await stream.ReadAtLeastAsync(header.AsMemory(0, 4), 4, false) < 4)
                return null;

            await stream.ReadExactlyAsync(header, 4, 9);
            var data = new byte[BitConverter.ToInt32(header, 0) - 9];
            await stream.ReadExactlyAsync(data);
            return (BitConverter.ToInt32(header, 4), BitConverter.ToInt32(header, 8), data);
        }

        public void Dispose() => this.listener.Stop();
    }
}
