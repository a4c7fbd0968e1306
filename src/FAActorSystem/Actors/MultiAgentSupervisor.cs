/*
 * Runs many simulated agents in one process: on Started it spawns one AgentMessageDispather per
 * configured count, each with its own GUID and a derived host name, and keys them by that host
 * name. Incoming messages are routed to the matching dispatcher by their Target header.
 * StopCommand is relayed to every dispatcher, and each Terminated removes one; when none remain,
 * the supervisor stops itself. _fakeAgents and _fakeAgentCount are kept in step by these handlers.
 */
using FakeAgent.FAActorSystem.Commads;
using FakeAgent.FakeData;
using FakeAgent.Helpers;

using Ascon.CSC.DCTX;
using Ascon.CSC.Common;

using NLog;
using Proto;
using System.Text;
using Google.Protobuf.WellKnownTypes;
using Ascon.CSC.Grpc;
using Microsoft.Extensions.Logging;

namespace FakeAgent.FAActorSystem.Actors
{
    public class MultiAgentSupervisor : IActor
    {
        private NLog.Logger? _logger;
        private LogFactory? _logFactory;
        private IFakeDataManager _fakeDataManager;
        /// <summary>
        /// Maps each fake host name to its dispatcher PID; the key is what a Target header must
        /// contain.
        /// </summary>
        private Dictionary<string, PID> _fakeAgents = new Dictionary<string, PID>();
        /// <summary>
        /// Count of live dispatchers; when a Terminated brings it to zero, this actor stops.
        /// </summary>
        private int _fakeAgentCount;
        private string _hostName = string.Empty;
        private PID? _monitoring;
        private bool _usePersonalLog;

        public Microsoft.Extensions.Logging.ILogger? Logger { get; set; }

        public MultiAgentSupervisor(LogFactory logFactory, IFakeDataManager fakeDataManager,string hostName = "", bool usePersonalLog = false)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetCurrentClassLogger();
            _usePersonalLog = usePersonalLog;
            // An empty hostName means the manager's HostName is used as the base for fake names.
            _hostName = string.IsNullOrEmpty(hostName)? _fakeDataManager.HostName : hostName;           
        }

        /// <summary>
        /// Обработчик сообщений MultiAgentSupervisor
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task ReceiveAsync(IContext context)
        {
            switch (context.Message)
            {
                case Started: // старт программы, если запущен только MultiAgentSupervisor
                    
                    _logger?.Info($"Старт MultiAgentSupervisor; Монитор PID: {_fakeDataManager.MonitorPID}");
                    Logger?.LogWarning($"Старт MultiAgentSupervisor; Монитор PID: {_fakeDataManager.MonitorPID}");

                    StringBuilder stringBuilder = new StringBuilder();

                    // Splits at the first dot: for "pc.corp.local" the base is "pc" and the domain
                    // part is ".corp.local". With no dot, the domain part is empty.
                    var hostNameSplit = _hostName.Split('.')[0];
                    var hostNameDomain = _hostName.Substring(hostNameSplit.Length);

                    // When no IP is known, network settings are collected and the common IP
                    // address is stored on the manager for all agents.
                    if (string.IsNullOrEmpty(_fakeDataManager.HostIP))
                    {
                        DCTXCommon.Collector.GetNET_SETTINGS();
                        _fakeDataManager.HostIP = CommonData.IPAddress;
                    }

                    // старт фейковых агентов
                    for (int i = 0; i < _fakeDataManager.MultiAgentCount; i++)
                    {
                        
                        var id = Guid.NewGuid().ToString("D").ToUpper();
                        // The index goes before the domain, so agent 2 of "pc.corp.local" is
                        // "pc_2.corp.local". Names are therefore unique within one start, and Add
                        // does not hit a duplicate key.
                        var fakeHostName = $"{hostNameSplit}_{i}{hostNameDomain}";
                        stringBuilder.AppendLine($"{_fakeDataManager.HostIP}\t{fakeHostName}");

                        // Spawned without a name. Each dispatcher gets its ID both as a
                        // constructor argument and as AgentId, along with a file log keyed by that
                        // ID. No sender middleware is set here.
                        var messageDispatcher =
                            context.Spawn(
                                Props.FromProducer(() => new AgentMessageDispather(_logFactory, _fakeDataManager, _usePersonalLog, id) { AgentId = id, 
                                                                                                HostName = fakeHostName , 
                                                                                                FileLogger = FASeparateFileLogger.CreateFileLogger("FALog",id)})
                                    .WithChildSupervisorStrategy(new OneForOneStrategy(Core.AgentSupervisorStrategy.Decide, 0, TimeSpan.FromSeconds(3))
                                )); 
                        // Watching is what delivers Terminated for this dispatcher, and that
                        // message drives the cleanup below.
                        context.Watch(messageDispatcher);                        
                        _fakeAgents.Add(fakeHostName, messageDispatcher);                        
                        _fakeAgentCount++;
                    }
                    Logger?.LogWarning($"\t =!= Запущено {_fakeAgentCount} фейковых агентов! =!=");
                    break;

                case StopCommand:
                    // остановка всех фейковых агентов
                    _logger?.Info("Останавливаем Фейковые агенты...");
                    Logger?.LogWarning("Останавливаем Фейковые агенты...");
                    // Only relays the command; entries are removed later, as each dispatcher's
                    // Terminated arrives.
                    foreach (PID fa in _fakeAgents.Values)
                    {
                        context.Send(fa, new StopCommand());
                    }

                    break;
            case Terminated td:
                    //  фейковый агент умер
                    if (_fakeAgents.ContainsValue(td.Who))
                    {
                        context.Unwatch(td.Who);
                        Logger?.LogWarning($"\t Удален фейковый актор: {td.Who}");

                        var pair = _fakeAgents.FirstOrDefault(pair => pair.Value == td.Who);
                        _fakeAgents.Remove(pair.Key);
                        _fakeAgentCount--;
                        
                        // The last termination stops the supervisor, so a StopCommand ends with
                        // this actor gone as well.
                        if (_fakeAgentCount<=0)
                        {
                            // все фейковые агенты выключены, остановить supervisor
                            Logger?.LogWarning("\t =!= Все фейковые агенты выключены! =!=");
                            context.Stop(context.Self);
                        }
                    }

                    break;
            default:
                    _logger?.Info($"Target: {context.Headers.GetValueOrDefault("Target")}; mess: {context.Message?.GetType()}");
                    Logger?.LogInfo($"Target: {context.Headers.GetValueOrDefault("Target")}; mess: {context.Message?.GetType()}");

                    // Messages with no Target header, or with a host name not in the map, are
                    // logged and dropped. Forward keeps the original sender, so the agent's reply
                    // goes straight back. For example, Target "pc_0.corp.local" reaches the first
                    // fake agent.
                    if (context.Headers.Count > 0)
                    {
                        var target = context.Headers.GetValueOrDefault("Target");
                        if (!string.IsNullOrEmpty(target))
                        {                            
                            if (_fakeAgents.ContainsKey(target))
                            {                                
                                context.Forward(_fakeAgents[target]);
                            }                            
                        }
                    }
                    
                    break;
            }
            return Task.CompletedTask;
        }
    }
}
