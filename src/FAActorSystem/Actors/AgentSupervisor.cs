/*
 * Proto.Actor supervisor that, once started, spawns the two worker actors of a single agent: a
 * message dispatcher and a file uploader. The dispatcher's PID is published through the shared
 * fake-data manager so other code can send to it. Both children get the PropagateHeaders sender
 * middleware, so every message they send carries the agent's identity headers, merged with the
 * headers of the message being handled.
 */
using FakeAgent.FakeData;

using NLog;

using Proto;

using System.Runtime.CompilerServices;

namespace FakeAgent.FAActorSystem.Actors
{
    public class AgentSupervisor : IActor
    {
        private Logger? _logger;
        private LogFactory? _logFactory;
        private IFakeDataManager _fakeDataManager;
        private PID? _monitoring;


        public AgentSupervisor(LogFactory logFactory, IFakeDataManager fakeDataManager)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory!.GetCurrentClassLogger();
        }

        /// <summary>
        /// Обработчик сообщений AgentSupervisor
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task ReceiveAsync(IContext context)
        {
            if (context.Message is Started)
            {
                _logger!.Info($"Старт AgentSupervisor; Монитор PID: {_fakeDataManager.MonitorPID}");
                // The dispatcher is spawned under a fixed name, and its PID is stored on the
                // manager so other actors can reach it. Its file log is keyed by the process agent
                // ID, written as an uppercase hyphenated GUID. WithChildSupervisorStrategy governs
                // the dispatcher's own children, using Core.AgentSupervisorStrategy.Decide with 0
                // retries in a 3-second window.
                _fakeDataManager.AgentMessageDispather = context.SpawnNamed(
                    Props.FromProducer(() => new AgentMessageDispather(_logFactory, _fakeDataManager)
                    {
                        FileLogger = Helpers.FASeparateFileLogger.CreateFileLogger(
                            "FALog", 
                            Program.AgentID.ToString("D").ToUpper())
                    })
                    .WithSenderMiddleware(PropagateHeaders)
                    .WithChildSupervisorStrategy(new OneForOneStrategy(Core.AgentSupervisorStrategy.Decide, 0, TimeSpan.FromSeconds(3))
                    ),         // стратегия рестарта Fake Agent Actor
                    "AgentMessageDispather");

                context.SpawnNamed(
                  Props.FromProducer(() => new AgentFileUploader(_logFactory))
                  .WithSenderMiddleware(PropagateHeaders)
                  .WithChildSupervisorStrategy(new OneForOneStrategy(Core.AgentSupervisorStrategy.Decide, 0, TimeSpan.FromSeconds(3))
                  ),         // стратегия рестарта Fake Agent Actor
                  "AgentFileUploader");
                
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Builds a new header set on every read, so Timestamp is the UTC time of that send in
        /// round-trip ISO 8601 form. FakeHostname joins the IP and the host name with a tab.
        /// </summary>
        public MessageHeader headers
        {
            get
            {
                return MessageHeader.Empty.With("Application", "FakeAgent")
                    .With("Instance", _fakeDataManager.AgentID)
                    .With("Version", _fakeDataManager.FakeVersion.ToString())
                    .With("Hostname", _fakeDataManager.HostName)
                    .With("MessageId", _fakeDataManager.MessageId.ToString())
                    .With("FakeHostname", _fakeDataManager.HostIP + "\t" + _fakeDataManager.HostName)
                    .With("Address", _fakeDataManager.HostIP)
                    .With("Timestamp", DateTime.UtcNow.ToString("o"));
            }
        }

        /// <summary>
        /// Добавка заголоков в отправляемое сообщение
        /// </summary>
        /// <param name="next"></param>
        /// <returns></returns>
        public Sender PropagateHeaders(Sender next)
        {
            // Header precedence, lowest to highest: these defaults, then the headers of the
            // message the sender is handling, then the envelope's own headers. For example, if the
            // incoming message had Instance=A, the default Instance is skipped and A is kept, but
            // an envelope header Instance=C would win.
            return (context, target, envelope) =>
            {
                var headers = context.Headers ?? MessageHeader.Empty;

                // this.headers is the property, not the local variable of the same name.
                foreach (var header in this.headers)
                { 
                    if (!headers.ContainsKey(header.Key)) { headers = headers.With(header.Key, header.Value); }
                }

                if (envelope.Header != null)
                {
                    foreach (var header in envelope.Header!)
                    {
                        headers = headers.With(header.Key, header.Value);
                    }
                }

                return next(context, target, envelope.WithHeader(headers));
            };
        }
    }
}
