/*
 * Simulates an agent's software-change watcher: a one-shot timer fires at random moments, builds
 * an EVENT and posts it to this actor. The actor forwards the event to the monitor and then
 * reports the installed products. The timer callback runs outside the actor and only enqueues a
 * message to Self, so all sends happen inside ReceiveAsync. Every outgoing message passes through
 * SenderMiddleware, which stamps it with identity headers, and a NewAgentId message can replace
 * AgentId at run time.
 */
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;

using FakeAgent.FakeData;

using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;

using Proto;
using Proto.Remote;

namespace FakeAgent.FAActorSystem.Actors
{
    public class EventWatcherActor : IActor
    {

        private NLog.Logger? _logger;
        private NLog.LogFactory? _logFactory;
        private IFakeDataManager _fakeDataManager;
        
        public Microsoft.Extensions.Logging.ILogger? Logger { get; set; }
        public Helpers.FASeparateFileLogger? FileLogger { get; set; }
        public string AgentId { get; set; } = String.Empty; 
        public string HostName { get; set; } = String.Empty;

        public EventWatcherActor( NLog.LogFactory logFactory, IFakeDataManager fakeDataManager)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("EventWatcherActor");
            // Initial identity comes from the manager; AgentId may change later, but HostName
            // stays fixed for the life of the actor.
            AgentId = _fakeDataManager.AgentID;
            HostName = _fakeDataManager.HostName;
        }
        private System.Threading.Timer? _timer;

        private Random _random = new Random();
        /// <summary>
        /// Upper bound for timer delays, in milliseconds: one hour.
        /// </summary>
        private const long MAX_INTERVAL = 3600000;

        /// <summary>
        /// Kept from Started so the timer callback, which has no context of its own, can reach the
        /// actor system and Self.
        /// </summary>
        private IContext? _context;

        public Task ReceiveAsync(IContext context)
        {
            switch (context.Message)
            {
                case Started: // старт агента подписки на события
                    _context = context;                    
                    // запуск ограничен 1 часом
                    _timer = new System.Threading.Timer(CreateEvent, null, _random.NextInt64(20000, MAX_INTERVAL), Timeout.Infinite);
                    _logger?.Info("EventWatcherActor запущен.. ");
                    Logger?.LogInfo("EventWatcherActor запущен.. ");
                    FileLogger?.WriteInfo("EventWatcherActor запущен.. ");
                    
                    break;
                // Stopping and Restarting both dispose the timer, so no callback posts to an actor
                // that is going away; Started creates a fresh timer.
                case Stopping:
                case Restarting:
                    _timer?.Dispose();
                    break;
                // From this point the new ID is used in headers, in the monitor PID lookup and in
                // created events.
                case NewAgentId msg: // обновить новый AgentId после создания нового агента
                    AgentId = msg.AgentId;
                    break;

                case EVENT evn: // Отправка события в Монитор
                    _logger?.Info("-ТИПО- Событие изменения состава ПО.");
                    Logger?.LogInfo("-ТИПО- Событие изменения состава ПО.");
                    FileLogger?.WriteInfo("-ТИПО- Событие изменения состава ПО.");
                    
                    // Each send resolves the monitor PID from the current AgentId.
                    context.System.Root.WithSenderMiddleware(SenderMiddleware)
                        .Send(_fakeDataManager.GetMonitorPid(AgentId), evn);
                    // Blocks this actor for 1000 to 19 999 ms before the products report, so no
                    // other message is handled in the meantime.
                    Task.Delay(_random.Next(1000, 20000)).Wait(); // чуть подождать

                    INSTALLED_PRODUCTS products = _fakeDataManager.GetInstalledProducts(HostName, AgentId);

                    // Older monitors get the full INSTALLED_PRODUCTS list. Newer ones get a
                    // request that carries only the product count and a 32-bit hash of the list,
                    // with a fresh uppercase GUID as the request ID.
                    if (_fakeDataManager.IsOld) // попытка совместимости со старым монитором
                    {
                        context.System.Root.WithSenderMiddleware(SenderMiddleware)
                            .Send(_fakeDataManager.GetMonitorPid(AgentId), products);
                    }
                    else
                    {
                        context.System.Root.WithSenderMiddleware(SenderMiddleware).Send(
                            _fakeDataManager.GetMonitorPid(AgentId),
                            new INSTALLED_PRODUCTS_REQUEST()
                            {
                                AgentId = string.IsNullOrEmpty(AgentId) ? _fakeDataManager.AgentID.ToString() : AgentId,
                                RequestId = Guid.NewGuid().ToString("D").ToUpper(),                                
                                RequestAt = DateTime.Now.ToUniversalTime().ToTimestamp(),
                                InstalledProductsCount = products.Items.Count,
                                Difference = false,
                                Hash = DCTXCommon.GetHashCodeProducts32(products)
                            });
                    }
                    break;
                default:
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Запрос события из внешней системы 
        /// </summary>
        /// <param name="state"></param>
        private void CreateEvent(object? state)
        {
            // Runs on a thread-pool thread. It builds the event with fallbacks for an empty
            // AgentId or HostName, posts it to Self, and then re-arms the timer for 0 to 3 599 999
            // ms.
            EVENT eventMessage = new EVENT()
            {
                AgentId = string.IsNullOrEmpty(AgentId) ? _fakeDataManager.AgentID.ToString() : AgentId,
                Source = EventSource.Product,
                Level = EventLevel.Information,
                EventAt = DateTime.UtcNow.ToTimestamp(),
                Message = "Message!\" пользователем 'Petya' в "  + $"{DateTime.Now}",                  
                HostName = string.IsNullOrEmpty(HostName) ? _fakeDataManager.HostName : HostName
            };
            // _context is set in Started, which is also where the timer is created, so it is
            // non-null whenever this runs.
            _context!.System.Root.Send(_context.Self, eventMessage);
            _timer!.Change(Random.Shared.NextInt64(MAX_INTERVAL), Timeout.Infinite);
        }

        /// <summary>
        /// Recomputed on every read so each message gets its own Timestamp. Uses the actor's
        /// current AgentId and HostName rather than the manager's values.
        /// </summary>
        public MessageHeader Headers
        {
            get
            {
                return MessageHeader.Empty.With("Application", "FakeAgent")
                    .With("Instance", AgentId)
                    .With("Version", _fakeDataManager.FakeVersion.ToString())
                    .With("Hostname", HostName)
                    .With("MessageId", _fakeDataManager.MessageId.ToString())
                    .With("FakeHostname", _fakeDataManager.HostIP + "\t" + HostName)
                    .With("Address", _fakeDataManager.HostIP)
                    .With("Timestamp", DateTime.UtcNow.ToString("o"));
            }
        }

        /// <summary>
        /// Unlike the supervisors' PropagateHeaders, it reads no context or envelope headers and
        /// passes Headers alone to WithHeader.
        /// </summary>
        public Sender SenderMiddleware(Sender next)
        {
            return (context, target, envelope) =>
            {
                return next(context, target, envelope.WithHeader(Headers)); 
            };
        }
    }
}
