// Plain stand-in for the CSC Monitor, a server that commands agents and is not rebuilt here.
// It binds <host>:7180 (actor $1/MonitorMessageDispatherM) and <host>:7182 (file actor MonitorFileReceiver),
// prints every message the agent sends, confirms COMMANDRESPONSE requests, receives DOWNLOAD chunks into a file,
// and sends the agent the commands read from standard input, one a line:
//   <actor id on the agent> <MESSAGE> <json fields> [Target host]
using Ascon.CSC.Grpc;
using Google.Protobuf;
using Proto;
using Proto.Remote;
using MessageEnvelope = Proto.MessageEnvelope;
using MessageHeader = Proto.MessageHeader;
using Proto.Remote.GrpcNet;

var host = args.Length > 0 ? args[0] : "127.0.0.1";
var agentAddress = "";

var monitor = await StartSystem(7180);
PID? dispatcher = null;
monitor.Root.Spawn(Props.FromFunc(ctx =>
{
    if (ctx.Message is Started)
        dispatcher = ctx.SpawnNamed(Props.FromFunc(Dispatch), "MonitorMessageDispatherM");
    return Task.CompletedTask;
}));

var files = await StartSystem(7182);
FileStream? download = null;
files.Root.SpawnNamed(Props.FromFunc(ReceiveFile), "MonitorFileReceiver");

Console.WriteLine($"Monitor stand-in on {host}:7180 and {host}:7182; commands: <actor id on the agent> <MESSAGE> <json fields> [Target host]");
while (Console.ReadLine() is { } line)
{
    try
    {
        SendCommand(line.Trim());
    }
    catch (Exception ex)
    {
        Console.WriteLine($"Command not sent: {ex.Message}");
    }
}

async Task<ActorSystem> StartSystem(int port)
{
    var system = new ActorSystem().WithRemote(RemoteConfig.BindTo(host, port).WithProtoMessages(CscReflection.Descriptor));
    await system.Remote().StartAsync();
    return system;
}

Task Dispatch(IContext ctx)
{
    if (ctx.Message is not IMessage message)
        return Task.CompletedTask;
    Console.WriteLine($"[7180] {message.Descriptor.Name} {JsonFormatter.Default.Format(message)}");
    Console.WriteLine($"       headers: {string.Join("; ", ctx.Headers.Select(h => $"{h.Key}={h.Value}"))}");
    if (message is REGISTER && ctx.Headers.TryGetValue("Address", out var address))
        agentAddress = $"{address}:7181";
    if (message is COMMANDRESPONSE && ctx.Sender != null)
        ctx.Respond(message);
    return Task.CompletedTask;
}

Task ReceiveFile(IContext ctx)
{
    if (ctx.Message is not DOWNLOAD chunk)
        return Task.CompletedTask;
    if (!string.IsNullOrEmpty(chunk.Error))
    {
        Console.WriteLine($"[7182] DOWNLOAD Error: {chunk.Error}");
        return Task.CompletedTask;
    }
    download ??= File.Create($"download-{DateTime.Now:yyyyMMdd-HHmmss}.dat");
    chunk.Data.WriteTo(download);
    if (chunk.Data.IsEmpty)
    {
        Console.WriteLine($"[7182] DOWNLOAD complete: {download.Name}, {download.Length} bytes");
        download.Dispose();
        download = null;
    }
    else
    {
        Console.WriteLine($"[7182] DOWNLOAD chunk of {chunk.Data.Length} bytes");
        ctx.Send(PID.FromAddress(chunk.SenderAddr, chunk.SenderId), new DOWNLOAD { Command = DownLoadCommand.UploadStep1, SenderId = ctx.Self.Id, HostId = chunk.HostId });
    }
    return Task.CompletedTask;
}

void SendCommand(string line)
{
    if (line.Length == 0)
        return;
    var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    var type = CscReflection.Descriptor.MessageTypes.FirstOrDefault(t => t.Name == parts[1])
        ?? throw new ArgumentException($"unknown message {parts[1]}");
    var rest = parts.Length > 2 ? parts[2] : "{}";
    var jsonEnd = rest.LastIndexOf('}') + 1;
    var message = JsonParser.Default.Parse(rest[..jsonEnd], type);
    var target = rest[jsonEnd..].Trim();
    if (agentAddress.Length == 0)
        throw new InvalidOperationException("no agent has registered yet");
    var header = target.Length > 0 ? MessageHeader.Empty.With("Target", target) : MessageHeader.Empty;
    monitor.Root.Send(PID.FromAddress(agentAddress, parts[0]), new MessageEnvelope(message, dispatcher, header));
    Console.WriteLine($"Sent {type.Name} to {agentAddress}/{parts[0]}");
}
