/*
 * Stand-in for a product's worker agent executable (<AgentType>.Agent.exe), which the agent
 * service starts with the name of its messenger. It answers each message that awaits a reply
 * (flag byte 1, message id, text) with the message id, status 0 and a text made from the
 * message: its session, agent type and the text in capitals. A shutdown message ends it, and on
 * Linux so does the end of the service that started it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Agents.Hosting;

const int ShutdownMessage = -2;

if (OperatingSystem.IsLinux())
{
    var parent = "/proc/" + File.ReadAllText("/proc/self/stat").Split(' ')[3];
    _ = Task.Run(async () =>
    {
        while (Directory.Exists(parent))
            await Task.Delay(1000);

        Environment.Exit(0);
    });
}

using var messenger = SharedMemoryMessenger.Open((OperatingSystem.IsWindows() ? @"Global\" : "/dev/shm/") + args[0]);
while (true)
{
    var reader = new BinaryReader(new MemoryStream(await messenger.ReceiveAsync(CancellationToken.None)), new UTF8Encoding(false));
    var sessionId = reader.ReadInt32();
    var messageTypeCode = reader.ReadInt32();
    var agentType = reader.ReadByte();
    if (messageTypeCode == ShutdownMessage)
        break;
    if (reader.ReadByte() != 1)
        continue;

    var reply = new MemoryStream();
    var writer = new BinaryWriter(reply, new UTF8Encoding(false));
    writer.Write(sessionId);
    writer.Write(0);
    writer.Write(reader.ReadBytes(16));
    writer.Write((byte)0);
    writer.Write($"session {sessionId}, agent type {agentType}, process {Environment.ProcessId}: {reader.ReadString().ToUpperInvariant()}");
    await messenger.SendAsync(reply.ToArray(), CancellationToken.None);
}
