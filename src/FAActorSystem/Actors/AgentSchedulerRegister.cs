/*
 * Keeps one agent registered with its monitor. On start it schedules a repeating RegisterSignal to
 * itself, and for every RegisterSignal it builds a REGISTER from its current AgentId and HostName,
 * the data manager and the shared short info, then sends it to a monitor PID. A RegisterSignal can
 * also carry overrides and a Sender that, for a gray state, is told to finish stopping.
 */
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FakeData;
using FakeAgent.FAActorSystem.Commads;
using FakeAgent.Helpers;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using NLog;
using Proto;
using Proto.Timers;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using Ascon.CSC.Common;

namespace FakeAgent.FAActorSystem.Actors;

/// <summary>
/// Empty HostName or AgentId leave the scheduler's values unchanged, and StateChangeReason defaults
/// to "ILive".
/// </summary>
public class RegisterSignal
{
    public HostState State;
    public Action CallBack;
    public PID Sender { get; set; }
    /// <summary>
    /// Monitor sends REGISTER to the data manager's MonitorPID; any other value uses the PID stored
    /// for the current AgentId.
    /// </summary>
    public SenderEnum SenderType { get; set; }
    public string StateChangeReason = "ILive";
    public string HostName = string.Empty;
    public string AgentId = string.Empty;


}

public class AgentSchedulerRegister : IActor
{
    private Logger _logger;
    private LogFactory _logFactory;
    private CancellationTokenSource _token;
    public string AgentId { get; set; } = string.Empty;

    public string HostName { get; set; } = string.Empty;

    public FASeparateFileLogger? FileLogger { get; set; }

    public ILogger? Logger { get; set; }
    /// <summary>
    /// True only until the first RegisterSignal is handled, so only the first REGISTER has OnStarup
    /// set.
    /// </summary>
    private bool _onStartup = true;
    private ShortInfoWrapper _shortInfo;
    private IFakeDataManager _fakeDataManager;    

    public AgentSchedulerRegister(LogFactory logFactory, IFakeDataManager fakeDataManager, ShortInfoWrapper shortInfo)
    {
        _logFactory = logFactory;
        _logger = logFactory?.GetCurrentClassLogger();
        _fakeDataManager = fakeDataManager;
        AgentId = _fakeDataManager.AgentID;
        HostName = _fakeDataManager.HostName;
        _shortInfo = shortInfo;
    }
    public Task ReceiveAsync(IContext context)
    {
        switch (context.Message)
        {
            case Started _:
                {
                    var scheduler = new Scheduler(context);
                    var rng = new Random();
                    // First signal after 3 seconds, then repeats at an interval drawn once from
                    // 420 to 599 seconds (Next's upper bound is exclusive), e.g. every 437 s for
                    // this actor's lifetime; the token lets Stopping cancel it.
                    _token = scheduler.SendRepeatedly(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(rng.Next(420, 600)), context.Self, new RegisterSignal()
                    {
                        SenderType = SenderEnum.Scheduler
                    });
                }
                break;
            case Stopping _:
                _token.Cancel();
                _logger?.Info($"AgentSchedulerRegister [{HostName}] остановлен");
                FileLogger?.WriteInfo($"AgentSchedulerRegister [{HostName}] остановлен");
                break;
            case RegisterSignal rs:
                {
                    if (!string.IsNullOrEmpty(rs.HostName))
                        HostName = rs.HostName;
                    if (!string.IsNullOrEmpty(rs.AgentId))
                        AgentId = rs.AgentId;

                    var reg = GetRegisterInfo(rs.State, rs.StateChangeReason);
                    _logger?.Info($"Send registr: {reg.HostName}; {reg.AgentId}; {reg.VersionCurrent}; {reg.PlatformID}; {reg.State}");
                    Logger?.LogInfo($"Send registr: {reg.HostName}; {reg.AgentId}; {reg.VersionCurrent}; {reg.PlatformID}; {reg.State}");
                    FileLogger?.WriteInfo($"Send registr: {reg.HostName}; {reg.AgentId}; {reg.VersionCurrent}; {reg.PlatformID}; {reg.State}");
                    if (rs.SenderType == SenderEnum.Monitor)
                        context.Send(_fakeDataManager.MonitorPID, reg);
                    else
                        context.Send(_fakeDataManager.GetMonitorPid(AgentId), reg);
                    // Second half of the two-phase stop: after the gray REGISTER is sent, the
                    // requester gets StopCommand with IsPreStop false and stops itself.
                    if (reg.State == HostState.IGray && rs.Sender != null)
                        context.Send(rs.Sender, new StopCommand() {IsPreStop = false });
                    _onStartup = false;
                }
                break;
        }
        return Task.CompletedTask;
    }

    public REGISTER GetRegisterInfo(HostState State, string StateChangeReason)
    {
        // Empty AgentId or HostName fall back to the data manager's values; the timestamp is the
        // current time in UTC.
        var result = new REGISTER()
        {
            AgentId = string.IsNullOrEmpty(AgentId) ? _fakeDataManager.AgentID.ToString() : AgentId,
            HostName = string.IsNullOrEmpty(HostName) ? _fakeDataManager.HostName : HostName,
            PlatformID = (int)_fakeDataManager.OSEmulation,
            VersionCurrent = _fakeDataManager.FakeVersion.ToString(),
            State = State,
            StateChangeAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime()),
            StateChangeReason = StateChangeReason,
            OnStarup = _onStartup,
            Fake = true,
            ShortInfo = _shortInfo.GetShortInfo()
        };
        return result;
    }

    #region overrides

    /// <summary>
    /// Same header set as the dispatcher's, but filled from this actor's AgentId and HostName,
    /// which a RegisterSignal may have changed.
    /// </summary>
    public MessageHeader Headers
    {
        get
        {
            var result = MessageHeader.Empty.With("Application", "FakeAgent").With("Instance", AgentId).With("Version", _fakeDataManager.FakeVersion.ToString())
             .With("Hostname", HostName).With("MessageId", _fakeDataManager.MessageId.ToString()).With("FakeHostname", _fakeDataManager.HostIP + "\t" + HostName)
             .With("Address", _fakeDataManager.HostIP).With("Timestamp", DateTime.UtcNow.ToString("o"));
            return result;
        }
    }
    public Sender SenderMiddleware(Sender next)
        => (context, target, envelope) =>
        {
            var sendMessage = envelope.WithHeader(Headers);
            return next(context, target, sendMessage);
        };

    #endregion
}
