/*
 * Routes every message that reaches one fake agent's root actor. On start it spawns four
 * long-lived children: a registration scheduler, a simple-task actor, a task actor and an event
 * watcher. Afterwards it forwards tasks to those children, and hands each hello, parameter, agent
 * message or command and new-id message to a freshly spawned one-shot actor that is told to stop
 * right after. The monitor's PID is kept in the shared fake data manager under AgentId, where the
 * scheduler reads it back, and shutdown goes through the scheduler so a gray state is reported
 * before this actor stops.
 */
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Commads;
using FakeAgent.Helpers;
using FakeAgent.FakeData;
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Proto;
using Proto.Remote;
using Proto.Remote.GrpcNet;
using System.Collections.Concurrent;
using Google.Protobuf.WellKnownTypes;
using NLog;
using LogLevel = NLog.LogLevel;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Ascon.CSC.Common;

namespace FakeAgent.FAActorSystem.Actors;

public class AgentMessageDispather : IActor
{
    private Logger _logger;
    private LogFactory _logFactory;
    public string AgentId { get; set; } = string.Empty;

    public string HostName { get; set; } = string.Empty;

    public FASeparateFileLogger? FileLogger { get; set; }

    public ILogger? Logger { get; set; }

    /// <summary>
    /// A single ShortInfoWrapper instance is handed to both the scheduler and the task actor, so
    /// both work with the same short info when REGISTER messages are built.
    /// </summary>
    public ShortInfoWrapper ShortInfo { get; private set; } = new ShortInfoWrapper();

    private IFakeDataManager _fakeDataManager;
    /// <summary>
    /// These PIDs are assigned only when Started is handled; every other case relies on that having
    /// happened first.
    /// </summary>
    private PID _simpleTaskActor;
    private PID _taskActor;
    private PID _scheduler;
    private bool _usePersonalLog;

    /// <summary>
    /// Spawned without SenderMiddleware, unlike the other three children, so this middleware adds
    /// no headers to the event watcher's sends.
    /// </summary>
    public PID EventWatcher { get; set; }   

    public AgentMessageDispather(LogFactory logFactory, IFakeDataManager fakeDataManager, bool usePersonalLog = false, string faFileId = "")
    {
        _fakeDataManager = fakeDataManager;
        _logFactory = logFactory;
        _logger = logFactory?.GetCurrentClassLogger();
        _usePersonalLog = usePersonalLog;
        AgentId = _fakeDataManager.AgentID;
        HostName = _fakeDataManager.HostName;

    }

    /// <summary>
    /// Обработчик сообщений
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public Task ReceiveAsync(IContext context)
    {
        try
        {
            // A null message is logged and dropped before the switch.
            if (context.Message == null)
            {
                _logger?.Error("AgentMessageDispather.ReceiveAsync error : context.Message is NULL!!");
                Logger?.LogError("AgentMessageDispather.ReceiveAsync error : context.Message is NULL!!");
                return Task.CompletedTask;
            }
            FileLogger?.WriteInfo($"Получено сообщение: {context.Message.GetType()}");
            switch (context.Message)
            {
                case Started _:
                    _logger?.Info("Старт AgentMessageDispather, Тестовый агент запущен!");
                    Logger?.LogInfo("Старт AgentMessageDispather, Тестовый агент запущен!");
                    FileLogger?.WriteInfo("Старт AgentMessageDispather, Тестовый агент запущен!");

                    // Order matters: the scheduler comes first because the simple-task and task
                    // actors take its PID, and the simple-task actor precedes the task actor,
                    // which receives its PID. Each of the three gets this actor's
                    // SenderMiddleware, so their sends are stamped with Headers.
                    _scheduler = context.Spawn(Props.FromProducer(() => new AgentSchedulerRegister(_logFactory, _fakeDataManager, ShortInfo)
                    {
                        AgentId = AgentId,
                        HostName = HostName,
                        Logger = Logger,
                        FileLogger = FileLogger
                    }).WithSenderMiddleware(SenderMiddleware));
                    _simpleTaskActor = context.Spawn(Props.FromProducer(() => new SimpleTaskActor(_logFactory, _fakeDataManager, _scheduler)
                    {
                        AgentId = AgentId,
                        HostName = HostName,
                        Logger = Logger,
                        FileLogger = FileLogger
                    }).WithSenderMiddleware(SenderMiddleware));
                    _taskActor = context.Spawn(Props.FromProducer(() => new TaskActor(_logFactory, _fakeDataManager, ShortInfo)
                    {
                        SimpleTaskActor = _simpleTaskActor,
                        AgentShedulerPID = _scheduler,
                        AgentId = AgentId,
                        HostName = HostName,
                        Logger = Logger,
                        FileLogger = FileLogger
                    }).WithSenderMiddleware(SenderMiddleware));

                    EventWatcher = context.Spawn(Props.FromProducer(() => new EventWatcherActor(_logFactory, _fakeDataManager)
                    {
                        AgentId = AgentId,
                        HostName = HostName,
                        FileLogger = FileLogger
                    }));

                    break;
                // The sender's address and actor name become the monitor PID, stored under the
                // current AgentId; the scheduler reads it with GetMonitorPid(AgentId) when sending
                // REGISTER.
                case COMMON_MESSAGE msg:
                    var monitorPid = PID.FromAddress(msg.SenderAddress, msg.Sender);
                    _fakeDataManager.SetMonitorPid(AgentId, monitorPid);
                    break;
                case TASK tsk:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    // Sending through the root context with middleware attaches Headers to the
                    // task, and the task actor receives it without the remote sender.
                    var task = context.System.Root.WithSenderMiddleware(SenderMiddleware);
                    task.Send(_taskActor, tsk);
                    break;
                case COMMANDRESPONSE commresp:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    break;
                case MONITOR_PONG mon:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    break;
                case HELLO hlo:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    
                    // Forward keeps the original sender so the child can reply to it; the
                    // StopCommand sent next ends the child after it handles the message.
                    var helloActorPid = context.Spawn(Props.FromProducer(() =>
                        new HelloActor(_logFactory, _fakeDataManager)
                        {
                            FileLogger = FileLogger
                        }));
                    context.Forward(helloActorPid);
                    context.Send(helloActorPid, new StopCommand());
                    break;
                case SIMPLE_TASK tsk:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    context.Forward(_simpleTaskActor);
                    break;
                case AGENT_PARAM param:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    // The parameter child gets the scheduler PID because a monitor change makes it
                    // send a RegisterSignal.
                    var agentParamActorPid = context.Spawn(Props.FromProducer(() =>
                    new AgentParamActor(_logFactory, _fakeDataManager, _scheduler)
                    {
                        FileLogger = FileLogger
                    }));
                    context.Forward(agentParamActorPid);
                    context.Send(agentParamActorPid, new StopCommand());
                    break;
                case TEST_TASK tt:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    break;
                // AGENT_COMMAND falls through to the AGENT_MESSAGE case, so both go to the same
                // one-shot AgentMessageActor.
                case AGENT_COMMAND:
                case AGENT_MESSAGE am:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    var agentMessageActorPid = context.Spawn(Props.FromProducer(() =>
                    new AgentMessageActor(_logFactory, _fakeDataManager, AgentId, HostName)
                    {
                        FileLogger = FileLogger
                    }));
                    context.Forward(agentMessageActorPid);
                    context.Send(agentMessageActorPid, new StopCommand());
                    break;
                case COMMAND_SET_NEW_AGENTID arc:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    
                    var newIdActorPid = context.Spawn(Props.FromProducer(() =>
                        new NewIdActor(_logFactory, _fakeDataManager, _scheduler)
                        {
                            FileLogger = FileLogger
                        }));
                    // The command goes through the root context so SenderMiddleware headers are
                    // attached; the StopCommand is sent from this actor's context.
                    var newId = context.System.Root.WithSenderMiddleware(SenderMiddleware);
                    
                    newId.Send(newIdActorPid, arc);
                    context.Send(newIdActorPid, new StopCommand());
                    break;
                case COMMAND_SET_MONITOR arc:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    // Triggers an immediate re-registration: a RegisterSignal with default State
                    // and reason "ILive" makes the scheduler send REGISTER to the monitor PID
                    // stored for this AgentId.
                    var sh = context.System.Root.WithSenderMiddleware(SenderMiddleware);
                    sh.Send(_scheduler, new RegisterSignal());
                    break;
                case REQUESTAGENT_READYFORUPDATE arc:
                    _logger?.Info($"Получено сообщение: {context.Message.GetType()}");
                    Logger?.LogInfo($"Получено сообщение: {context.Message.GetType()}");
                    break;
                case StopCommand stp:
                    Logger?.LogInfo($"\tКоманда на остановку {HostName}, отправляем регистр Gray.");
                    FileLogger?.WriteInfo($"\tКоманда на остановку {HostName}, отправляем регистр Gray.");

                    // Phase one: the scheduler registers IGray with Sender set to this actor, then
                    // replies with StopCommand { IsPreStop = false }, which lands in the else
                    // branch and stops this actor.
                    if (stp.IsPreStop)
                    {
                        context.Send(_scheduler, new RegisterSignal()
                        {
                            State = HostState.IGray,
                            StateChangeReason = "IShutdown",
                            Sender = context.Self
                        });
                    }
                    else
                    {
                        context.Stop(context.Self);
                    }
                    break;
                // The new id is kept here, so later Headers carry it, and passed to three
                // children; the scheduler keeps its own AgentId until a RegisterSignal carries a
                // non-empty one.
                case NewAgentId nid:
                    AgentId = nid.AgentId;
                    context.Send(_simpleTaskActor, nid);
                    context.Send(_taskActor, nid);
                    context.Send(EventWatcher, nid);
                    break;
                case Stopping _:
                    _logger?.Info($"\tОстанавливаем фейковый {HostName}");
                    Logger?.LogInfo($"\tОстанавливаем фейковый {HostName}");
                    FileLogger?.WriteInfo($"\tОстанавливаем фейковый {HostName}");

                    // The monitor PID is removed first, then the four children are stopped, and
                    // the file logger is stopped last, after its final line is written.
                    _fakeDataManager.RemoveMonitorPid(AgentId);

                    context.Stop(_simpleTaskActor);
                    context.Stop(_taskActor);
                    context.Stop(_scheduler);
                    context.Stop(EventWatcher);

                    context.Stop(context.Self);
                    FileLogger?.Stop();
                    break;
                default:
                    _logger?.Info(HostName + " -> Неизвестный тип сообщения " + (context.Message?.GetType().ToString() ?? "EMPTY"));
                    Logger?.LogInfo(HostName + " -> Неизвестный тип сообщения " + (context.Message?.GetType().ToString() ?? "EMPTY"));
                    FileLogger?.WriteInfo(HostName + " -> Неизвестный тип сообщения " + (context.Message?.GetType().ToString() ?? "EMPTY"));
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged with message and stack trace and not rethrown, so they never
            // reach Proto.Actor supervision and the actor is not restarted.
            _logger?.Error($"AgentMessageDispather.ReceiveAsync.error(context.Message {context.Message}): {ex.Message} \n{ex.StackTrace}");
            Logger?.LogError($"AgentMessageDispather.ReceiveAsync.error(context.Message {context.Message}): {ex.Message} \n{ex.StackTrace}");
            FileLogger?.WriteInfo($"AgentMessageDispather.ReceiveAsync.error(context.Message {context.Message}): {ex.Message} \n{ex.StackTrace}");
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Rebuilt on every read, so each send gets the data manager's current MessageId and version
    /// and a fresh UTC Timestamp in round-trip ("o") format.
    /// </summary>
    public MessageHeader Headers
    {
        get
        {
            var result = MessageHeader.Empty.With("Application","FakeAgent").With("Instance", AgentId).With("Version",_fakeDataManager.FakeVersion.ToString())
             .With("Hostname", HostName).With("MessageId",_fakeDataManager.MessageId.ToString()).With("FakeHostname", _fakeDataManager.HostIP + "\t" + HostName)
             .With("Address", _fakeDataManager.HostIP).With("Timestamp", DateTime.UtcNow.ToString("o"));
            return result;
        }
    }
    /// <summary>
    /// Sender middleware: each outgoing envelope gets Headers added before the next sender in the
    /// chain runs.
    /// </summary>
    public Sender SenderMiddleware(Sender next)
        => (context, target, envelope) =>
        {
            var sendMessage = envelope.WithHeader(Headers); 
            return next(context, target, sendMessage);
        };

    /// <summary>
    /// Stamps a caller-supplied header set instead, which is not rebuilt per send, so its Timestamp
    /// and MessageId stay as they were when built.
    /// </summary>
    public Sender SenderMiddleware(Sender next, MessageHeader headers)
        => (context, target, envelope) =>
        {
            var sendMessage = envelope.WithHeader(headers);
            return next(context, target, sendMessage);
        };
}
