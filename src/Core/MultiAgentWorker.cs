/*
 * Hosted service that runs the agent's Proto.Actor system. On start it binds remoting to the host
 * address and port, resolves the monitor PID and subscribes to endpoint and dead-letter events. It
 * then spawns the supervisor actor, plus a monitoring actor when Program.Monitoring is set, and
 * waits until stopping is requested. Messages sent by the supervisor pass through
 * PropagateHeaders, which stamps them with identity headers from the fake-data manager. On stop it
 * sends a stop command to the agent dispatcher and shuts remoting down.
 */
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Actors;
using FakeAgent.FakeData;
using Microsoft.Extensions.Hosting;
using NLog;
using Proto;
using Proto.Remote;
using Proto.Remote.GrpcNet;

namespace FakeAgent.Core;

public partial class MultiAgentWorker(IHostApplicationLifetime hostLifetime, LogFactory logFactory, IFakeDataManager fakeDataManager) : BackgroundService
{
    private readonly IHostApplicationLifetime _hostLifetime = hostLifetime;
    private readonly ILogger _logger = logFactory.GetCurrentClassLogger();
    private LogFactory _logFactory = logFactory;
    private ActorSystem agentsystem;
    private IFakeDataManager _fakeDataManager = fakeDataManager;
    public static object MessageIdLocker = new();
    public static Int64 MessageId = 0;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // WithProtoMessages registers the message types described by CscReflection.Descriptor so
        // remoting can serialize them.
        agentsystem = new ActorSystem().WithRemote(RemoteConfig.BindTo(_fakeDataManager.HostIP, CommonData.ProtoPort).WithProtoMessages(CscReflection.Descriptor));
        await agentsystem.Remote().StartAsync();
        _fakeDataManager.MonitorPID = AgentSettingsService.MonitorPID("$1/MonitorMessageDispatherM");
        EventSubscribe();
        agentsystem.Root.Spawn(Props.FromProducer(() => new MAgentSupervisor(_logFactory, _fakeDataManager)).WithSenderMiddleware(PropagateHeaders));
        if (Program.Monitoring)
            agentsystem.Root.Spawn(Props.FromProducer(() => new MonitoringActor(_logFactory, new MonitoringParametrs())));
        // The task completes on whichever comes first, stoppingToken or ApplicationStopping;
        // TrySetResult makes the second signal harmless.
        var tcs = new TaskCompletionSource();
        using var _ = stoppingToken.Register(() => tcs.TrySetResult());
        using var _2 = _hostLifetime.ApplicationStopping.Register(() => tcs.TrySetResult());
        await tcs.Task;
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger?.Info("Закругляемся!");

        // Any exception during shutdown is swallowed so base.StopAsync still runs.
        try
        {
            _logger?.Info("Отправляем команды на остановку..");
            // The stop command goes out before remoting shuts down, with a blocking five-second
            // wait in between.
            agentsystem.Root.Send(_fakeDataManager.AgentMessageDispather, new FAActorSystem.Commads.StopCommand());

            // Почему то не пишет логи до этой задержки..
            Task.Delay(5000).Wait();
            _logger?.Info("Останавливаем систему акторов");
            await agentsystem.Remote().ShutdownAsync(true);

        }
        catch (Exception)
        {

        }
        _logger?.Info("Завершение работы.");
        await base.StopAsync(cancellationToken);
    }

    /// <summary>
    /// Built anew on each access, so Timestamp and MessageId reflect the moment of each send.
    /// </summary>
    public MessageHeader headers => MessageHeader.Empty
                .With("Application", "FakeAgent")
                .With("Instance", _fakeDataManager.AgentID)
                .With("Version", _fakeDataManager.FakeVersion.ToString())
                .With("Hostname", _fakeDataManager.HostName)
                .With("MessageId", _fakeDataManager.MessageId.ToString())
                .With("FakeHostname", _fakeDataManager.HostIP + "\t" + _fakeDataManager.HostName)
                .With("Address", _fakeDataManager.HostIP)
                .With("Timestamp", DateTime.UtcNow.ToString("o"));

    /// <summary>
    /// The context's headers are kept, defaults fill only missing keys and the envelope's headers
    /// override both. If the context carries Instance and the envelope carries MessageId, both of
    /// those are sent with the other defaults added.
    /// </summary>
    public Sender PropagateHeaders(Sender next) => (context, target, envelope) =>
    {
        var headerNew = context.Headers ?? MessageHeader.Empty;
        foreach (var item in headers)
        {
            if (!headerNew.ContainsKey(item.Key))
            {
                headerNew = headerNew.With(item.Key, item.Value);
            }
        }
        if (envelope.Header != null)
        {
            foreach (var item in envelope.Header!)
            {
                headerNew = headerNew.With(item.Key, item.Value);
            }
        }

        return next(context, target, envelope.WithHeader(headerNew));
    };


    private void EventSubscribe()
    {
        // Endpoint terminations are only logged.
        agentsystem.EventStream.Subscribe<EndpointTerminatedEvent>(x =>
        {
            if (!string.IsNullOrEmpty(x?.ToString()))
            {
                _logger?.Warn("agentsystem EndpointTerminatedEvent: " + x?.ToString() + "; Address: " + x?.Address);
            }
        });

        agentsystem.EventStream.Subscribe<DeadLetterEvent>(x =>
        {
            if (!string.IsNullOrEmpty(x?.ToString()))
            {
                _logger?.Warn($"agentsystem DeadLetterEvent: {x?.ToString()}; Address: {x?.Pid}");
                // A dead letter for the monitor dispatcher triggers a fresh monitor PID lookup; if
                // that throws, UpdatePid is not called.
                if (x?.Pid.ToString().Contains("MonitorMessageDispather") == true)
                {
                    try
                    {
                        _fakeDataManager.UpdatePid(AgentSettingsService.MonitorPID("$1/MonitorMessageDispatherM"));
                    }
                    catch
                    {
                    }
                }
            }
        });
    }
}
