/*
 * Stand-in for the central server, for trying the agent by hand.
 *   push [port] [--aes base64key] [--install folder]   connects to the agent's listener
 *   listen [port]                                       waits for the agent's connector to dial in
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.Stubs;

const byte Product = (byte)AgentType.Otter;
const string InstanceId = "demo";
const int HelloCommand = 10;

var mode = args.FirstOrDefault() ?? "push";
var port = args.Length > 1 && int.TryParse(args[1], out var p) ? p : (mode == "push" ? 46336 : 46400);
string Option(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
byte[] hello = MetaRequest.Create(w => w.Write("hello from the central server"));

if (mode == "push")
{
    var key = Option("--aes");
    using var client = new PushClient();
    await client.ConnectAsync("127.0.0.1", port, aesKey: key == null ? null : Convert.FromBase64String(key));
    Console.WriteLine($"Handshake: encryption {client.EncryptionMode}, protocol {client.ResponseValue}, agent {client.ServerVersion}");

    async Task RequestAsync(string what, int code, byte[] data, bool text = false)
    {
        await client.SendAsync(code, data);
        var reply = await client.ReceiveAsync();
        Console.WriteLine($"{what}: " + (reply == null ? "connection closed" : MetaRequest.Describe(reply.Value.Data, text)));
    }

    var folder = Option("--install");
    if (folder != null)
        await RequestAsync("Install agent", AgentCommandDispatcher.UpdateAgentCommandCode, MetaRequest.Create(w => MetaRequest.WriteUpdate(w, Product, InstanceId, folder, "AgentWorker")));

    await RequestAsync("Set connection context", AgentCommandDispatcher.SetConnectionContextCommand, MetaRequest.Create(w => MetaRequest.WriteContext(w, Product, InstanceId)));
    await RequestAsync("Message to the agent", HelloCommand, hello, true);
}
else
{
    using var server = new PullServer(port);
    Console.WriteLine($"Waiting for the agent on 127.0.0.1:{port}; Ctrl+C ends.");
    while (true)
    {
        using var stream = await server.AcceptAsync();
        var handshake = await PullServer.ReadFrameAsync(stream);
        var reader = new BinaryReader(new MemoryStream(handshake.Value.Data), new UTF8Encoding(false));
        Console.WriteLine($"Handshake: protocol {new Guid(reader.ReadBytes(16))}, id {(reader.ReadBoolean() ? reader.ReadString() : "(none)")}, version {reader.ReadString()}");

        await PullServer.WriteFrameAsync(stream, AgentCommandDispatcher.CreateSessionCommand, 0, 0, MetaRequest.Create(w => MetaRequest.WriteContext(w, Product, InstanceId)));
        var created = await PullServer.ReadFrameAsync(stream);
        Console.WriteLine("Create session: " + MetaRequest.Describe(created.Value.Data));
        var sessionId = BitConverter.ToInt32(created.Value.Data, 17);

        await PullServer.WriteFrameAsync(stream, HelloCommand, sessionId, Product, hello);
        var reply = await PullServer.ReadFrameAsync(stream);
        Console.WriteLine("Message to the agent: " + MetaRequest.Describe(reply.Value.Data, true));
        Console.WriteLine("Close this connection with Enter; the agent dials again.");
        Console.ReadLine();
    }
}
