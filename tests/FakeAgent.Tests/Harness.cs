using System.Collections.Concurrent;
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Actors;
using FakeAgent.FakeData;
using Google.Protobuf;
using NLog;
using NLog.Config;
using NLog.Targets;
using Proto;
using Proto.Remote;
using Proto.Remote.GrpcNet;
using Xunit;

// The agents bind fixed ports (7180-7182) and share the program's static settings
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FakeAgent.Tests;

public static class Wait
{
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "condition not met in time");
            await Task.Delay(100);
        }
    }
}

// NLog factory whose lines the test can read
public class LogCapture : TargetWithLayout
{
    public ConcurrentQueue<string> Lines { get; } = new();
    public LogFactory Factory { get; }

    public LogCapture()
    {
        Layout = "${level} ${message}";
        var config = new LoggingConfiguration();
        config.AddRuleForAllLevels(this);
        Factory = new LogFactory { Configuration = config };
    }

    protected override void Write(LogEventInfo logEvent) => Lines.Enqueue(RenderLogEvent(Layout, logEvent));

    public Task Has(string text, int seconds = 10) => Wait.Until(() => Lines.Any(l => l.Contains(text)), seconds);
}

// Stands where the CSC Monitor stands: keeps what arrives, confirms COMMANDRESPONSE requests
public class MonitorProbe
{
    private readonly List<(IMessage Message, MessageHeader Headers)> _received = new();

    public MessageHeader LastHeaders { get; private set; } = MessageHeader.Empty;

    public Props Props => Props.FromFunc(ctx =>
    {
        if (ctx.Message is IMessage message)
        {
            lock (_received)
                _received.Add((message, ctx.Headers));
            if (message is COMMANDRESPONSE && ctx.Sender != null)
                ctx.Respond(message);
        }
        return Task.CompletedTask;
    });

    // Takes the first message of type T (that matches) which has arrived or arrives in time
    public async Task<T> Next<T>(Func<T, bool>? match = null, int seconds = 10)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end)
        {
            lock (_received)
            {
                var index = _received.FindIndex(r => r.Message is T found && (match == null || match(found)));
                if (index >= 0)
                {
                    var (message, headers) = _received[index];
                    _received.RemoveAt(index);
                    LastHeaders = headers;
                    return (T)message;
                }
            }
            await Task.Delay(50);
        }
        throw new TimeoutException($"no {typeof(T).Name} in {seconds} s");
    }

    public Task Nothing<T>(Func<T, bool>? match = null, int seconds = 1)
        => Assert.ThrowsAsync<TimeoutException>(() => Next(match, seconds));

    public void Clear()
    {
        lock (_received)
            _received.Clear();
    }
}

// One agent in an in-process actor system, its supervisor spawned as AgentWorker does, a probe as its monitor
public sealed class Agent : IAsyncDisposable
{
    public ActorSystem System { get; } = new();
    public MonitorProbe Monitor { get; } = new();
    public LogCapture Logs { get; } = new();
    public FakeDataManager Data { get; }
    public PID Dispatcher => Data.AgentMessageDispather!;

    private Agent(Action<FakeDataManager>? setup, string? workDirectory)
    {
        Data = NewData(Logs.Factory, workDirectory);
        setup?.Invoke(Data);
        Data.MonitorPID = System.Root.Spawn(Monitor.Props);
    }

    public static FakeDataManager NewData(LogFactory logFactory, string? workDirectory = null) => new(workDirectory ?? AppContext.BaseDirectory, logFactory)
    {
        HostName = "agent.test",
        HostIP = "127.0.0.1",
        MonitorHost = "127.0.0.1",
        FakeVersion = new Version(5, 1, 0, 60),
        OSEmulation = PlatformID.Win32NT,
        AgentID = Guid.NewGuid().ToString("D").ToUpper()
    };

    public static async Task<Agent> Start(Action<FakeDataManager>? setup = null, string? workDirectory = null)
    {
        var agent = new Agent(setup, workDirectory);
        agent.System.Root.Spawn(Props.FromProducer(() => new AgentSupervisor(agent.Logs.Factory, agent.Data)));
        await Wait.Until(() => agent.Data.AgentMessageDispather != null);
        return agent;
    }

    public void Send(object message) => System.Root.Send(Dispatcher, message);

    public async ValueTask DisposeAsync() => await System.ShutdownAsync();
}

// A monitor on 127.0.0.1: $1/MonitorMessageDispatherM on 7180 and a file receiver "files" on 7182
public class RemoteMonitor : IAsyncLifetime
{
    public MonitorProbe Probe { get; } = new();
    public ActorSystem System { get; private set; } = null!;
    private ActorSystem _files = null!;
    private readonly List<DOWNLOAD> _chunks = new();
    private TaskCompletionSource<List<DOWNLOAD>> _download = new();

    public async Task InitializeAsync()
    {
        CommonData.ProtoPort = 7181;
        AgentSettingsService.AgentSettings.MonitorHost = "127.0.0.1";
        System = await Bind(7180);
        System.Root.Spawn(Props.FromFunc(ctx =>
        {
            if (ctx.Message is Started)
                ctx.SpawnNamed(Probe.Props, "MonitorMessageDispatherM");
            return Task.CompletedTask;
        }));
        _files = await Bind(7182);
        _files.Root.SpawnNamed(Props.FromFunc(ReceiveFile), "files");
    }

    private static async Task<ActorSystem> Bind(int port)
    {
        var system = new ActorSystem().WithRemote(RemoteConfig.BindTo("127.0.0.1", port).WithProtoMessages(CscReflection.Descriptor));
        await system.Remote().StartAsync();
        return system;
    }

    private Task ReceiveFile(IContext ctx)
    {
        if (ctx.Message is DOWNLOAD chunk)
        {
            _chunks.Add(chunk);
            if (chunk.Data.IsEmpty)
                _download.TrySetResult(_chunks.ToList());
            else
                ctx.Send(PID.FromAddress(chunk.SenderAddr, chunk.SenderId), new DOWNLOAD { Command = DownLoadCommand.UploadStep1, SenderId = ctx.Self.Id });
        }
        return Task.CompletedTask;
    }

    // Asks the agent's uploader for a file; returns the chunks up to the empty one (or the one with Error)
    public async Task<List<DOWNLOAD>> Download(DOWNLOAD init)
    {
        _chunks.Clear();
        _download = new();
        init.SenderId = "files";
        System.Root.Send(PID.FromAddress("127.0.0.1:7181", "$1/AgentFileUploader"), init);
        return await _download.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    public async Task DisposeAsync()
    {
        await System.Remote().ShutdownAsync();
        await _files.Remote().ShutdownAsync();
    }
}

[CollectionDefinition("loopback")]
public class LoopbackCollection : ICollectionFixture<RemoteMonitor> { }
