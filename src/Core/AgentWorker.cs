/*
 * Hosted background service that starts one remote-enabled Proto.Actor system bound to the
 * configured host IP and proto port. It then registers the monitor PID, subscribes to
 * endpoint-terminated and dead-letter events, and spawns the agent supervisor with header-merging
 * sender middleware. When monitoring is on, it also spawns a monitoring actor, then stays pending
 * until the host stops. On stop it sends a StopCommand to the agent message dispatcher, waits a
 * second and shuts the remote layer down. Identity values for the headers come from the shared
 * fake-data manager.
 */
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Actors;
using FakeAgent.FakeData;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using NLog;
using Proto;
using Proto.Mailbox;
using Proto.Remote;
using Proto.Remote.GrpcNet;
using Microsoft.Extensions.Hosting;
using FakeAgent.FAActorSystem.Commads;

namespace FakeAgent.Core
{
    public class AgentWorker : BackgroundService
    {
        private readonly IHostApplicationLifetime _hostLifetime;
        private readonly NLog.ILogger _logger;
        private NLog.LogFactory _logFactory = null;
        private IFakeDataManager _fakeDataManager = null;
        private ActorSystem agentsystem;
        private ActorSystem clientsystem;

        private ulong MessageId;
        object MessageIdLocker = new();


        public AgentWorker(IHostApplicationLifetime hostLifetime, LogFactory logFactory, IFakeDataManager fakeDataManager)
        {
            _fakeDataManager = fakeDataManager;
            _hostLifetime = hostLifetime;
            _logFactory = logFactory;
            _logger = _logFactory.GetCurrentClassLogger();
        }


        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Both fields reference the single ActorSystem created here, so the event
            // subscriptions and the two Remote() shutdowns all act on this one system; the
            // protobuf descriptor is registered so its message types can be serialized over
            // remote.
            agentsystem = clientsystem = new ActorSystem().WithRemote(RemoteConfig.BindTo(_fakeDataManager.HostIP, CommonData.ProtoPort).WithProtoMessages(CscReflection.Descriptor));
            // Awaited before any actor is spawned, so the actors below can send remotely from
            // their first message.
            await agentsystem.Remote().StartAsync();
            _fakeDataManager.MonitorPID = AgentSettingsService.MonitorPID("$1/MonitorMessageDispatherM");
            EventSubscribe();
            agentsystem.Root.Spawn(Props.FromProducer(CreateAgentSupervisor).WithSenderMiddleware(PropagateHeaders));
            if (Program.Monitoring)
                agentsystem.Root.Spawn(Props.FromProducer(() => new MonitoringActor(_logFactory, new MonitoringParametrs())));
            // Keeps ExecuteAsync pending; a BackgroundService whose ExecuteAsync returns is
            // treated as finished.
            await WaitForApplicationShutdown(stoppingToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            // Any exception during shutdown is swallowed so that the final log line and
            // base.StopAsync still run.
            try
            {
                // Sent while remote is still up; the remote shutdowns happen only after the delay
                // below.
                clientsystem.Root.Send(_fakeDataManager.AgentMessageDispather, new StopCommand());
                // даём агенту отправить регистр Gray до остановки remote
                await Task.Delay(1000);
                await agentsystem.Remote().ShutdownAsync();
                await clientsystem.Remote().ShutdownAsync();
            }
            catch (Exception)
            {

            }
            _logger?.Info("Завершение работы.");
            await base.StopAsync(cancellationToken);
        }



        /// <summary>
        /// Built anew on every read, so Timestamp is the current UTC time in round-trip "o" format
        /// and MessageId is the manager's value at that moment.
        /// </summary>
        public MessageHeader headers
        {
            get => MessageHeader.Empty
                .With("Application", "Ascon.CSC.Agent")
                .With("Instance", _fakeDataManager.AgentID)
                .With("Version", _fakeDataManager.FakeVersion.ToString())
                .With("Hostname", _fakeDataManager.MonitorHost)
                .With("MessageId", _fakeDataManager.MessageId.ToString())
                .With("Timestamp", DateTime.UtcNow.ToString("o"));
        }

        /// <summary>
        /// Sender middleware: starts from the context's headers, adds each default header only when
        /// its key is missing, then applies the envelope's own headers last. Example: context has
        /// Instance=A and the defaults have Instance=B, so A is kept.
        /// </summary>
        public Sender PropagateHeaders(Sender next)
            =>
            (context, target, envelope) =>
            {
                // Null context headers fall back to an empty set so the merge always has a base.
                var headers = context.Headers ?? MessageHeader.Empty;
                foreach (var header in this.headers)
                {
                    if (!headers.ContainsKey(header.Key))
                    {
                        headers = headers.With(header.Key, header.Value);
                    }
                }
                if (envelope.Header != null)
                {
                    foreach (var header in envelope.Header)
                    {
                        headers = headers.With(header.Key, header.Value);
                    }
                }
                return next(context, target, envelope.WithHeader(headers));
            };

        /// <summary>
        /// Every handler below logs a warning and then forces a full garbage collection.
        /// </summary>
        private void EventSubscribe()
        {
            agentsystem.EventStream.Subscribe<EndpointTerminatedEvent>(x =>
            {
                // Events whose text is null or empty are skipped without logging or collection.
                if ((x?.ToString() ?? "") != "")
                {
                    _logger?.Warn("agentsystem EndpointTerminatedEvent: " + x?.ToString());
                    GC.Collect();
                }
            });
            clientsystem.EventStream.Subscribe<EndpointTerminatedEvent>(x => { _logger?.Warn("clientsystem EndpointTerminatedEvent"); GC.Collect(); });
            clientsystem.EventStream.Subscribe<DeadLetterEvent>(x => { _logger?.Warn("DeadLetterEvent"); GC.Collect(); });
        }

        /// <summary>
        /// Completes when either the service's stopping token fires or the host raises
        /// ApplicationStopping, whichever comes first; TrySetResult makes the second signal a
        /// no-op, and both registrations are disposed on return.
        /// </summary>
        private async Task WaitForApplicationShutdown(CancellationToken stoppingToken)
        {
            var tcs = new TaskCompletionSource();
            using var _ = stoppingToken.Register(() => tcs.TrySetResult());
            using var _2 = _hostLifetime.ApplicationStopping.Register(() => tcs.TrySetResult());
            await tcs.Task;
        }

        /// <summary>
        /// Used as the Props producer, so Proto.Actor calls it for each incarnation and a restart
        /// gets a fresh AgentSupervisor sharing the same log factory and data manager.
        /// </summary>
        private IActor CreateAgentSupervisor()
        {
            return new AgentSupervisor(_logFactory, _fakeDataManager);
        }
    }
}
