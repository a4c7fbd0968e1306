/*
 * Handles one AGENT_PARAM per actor instance and stops itself on the StopCommand that follows. A
 * "csc-monitor" value is checked by opening and closing a TCP connection to the monitor port, and
 * on success the scheduler gets a RegisterSignal so the agent re-registers. A "lowpriority" value
 * is only converted and logged, and other names are ignored.
 */
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.FAActorSystem.Commads;
using FakeAgent.Helpers;
using FakeAgent.FakeData;
using Google.Protobuf.WellKnownTypes;
using NLog;
using Proto;
using System.Net.Sockets;


namespace FakeAgent.FAActorSystem.Actors
{
    public class AgentParamActor : IActor
    {
        private Logger _logger;
        private LogFactory _logFactory;
        public FASeparateFileLogger? FileLogger { get; set; }

        private IFakeDataManager _fakeDataManager;
        private PID _scheduler;

        public AgentParamActor(LogFactory logFactory, IFakeDataManager fakeDataManager, PID scheduler)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = logFactory?.GetLogger(nameof(AgentParamActor));
            _scheduler = scheduler;
        }

        public Task ReceiveAsync(IContext context)
        {
            // The dispatcher sends StopCommand after forwarding the parameter, and the actor stops
            // on it.
            if (context.Message is StopCommand)
            {
                context.Stop(context.Self);
                return Task.CompletedTask;
            }
            if (context.Message is AGENT_PARAM param)
            {
                _logger?.Warn($"Получено новое значение параметра {param.ParamName} = {param.ParamValue}");
                // Names are lower-cased first, so "CSC-Monitor" and "csc-monitor" reach the same
                // case.
                switch (param.ParamName.ToLower())
                {
                    case "csc-monitor":
                        var monitor = SetMonitorHost(param.ParamValue);
                        if (!string.IsNullOrEmpty(monitor))
                        {
                            _logger?.Warn($"-ТИПО- Запись нового значения монитора \"{monitor}\" в конфигурационный файл.");
                            // Only a reachable monitor triggers the RegisterSignal; the
                            // configuration write is only logged.
                            context.Send(_scheduler, new RegisterSignal());
                        }
                        else
                        {
                            _logger?.Error($"Не найдено ни одного работающего монитора");
                        }
                        break;

                    case "lowpriority":
                        var lowPriority = param.ParamValue.Yes();
                        _logger?.Warn($"-ТИПО- Запись нового значения параметра LowPriority = {lowPriority} в конфигурационный файл.");
                        break;

                    default:
                        break;
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Проверяет наличие возможности перенастроиться на новый монитор
        /// </summary>
        /// <param name="monitor"></param>
        /// <returns>Если монитор отвечает, вернёт его хост (если отвечает хост, а не его адрес), иначе - пустую строку</returns>
        private string SetMonitorHost(string monitor)
        {
            _logger?.Info($"Получена команда - настроиться на монитор {monitor}. Выполняется проверка...");

            var hostName = "";
            // Example: "mon.corp.local" has its first dot at index 3, so hostName is "mon" and the
            // name is used as given; "mon" has no dot and becomes "mon." plus the machine's
            // domain. A leading dot (index 0) also counts as no host part.
            if (monitor.IndexOf(".") > 0)
            {
                hostName = monitor.Substring(0, monitor.IndexOf("."));
            }
            string result = "";
            string domain = NetworkFunctions.GetDomainName();
            // The synchronous Connect blocks only this short-lived actor, not the dispatcher that
            // spawned it.
            using (Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
            {
                try
                {
                    if (hostName.Empty())
                    {
                        monitor += "." + domain;
                    }
                    sock.Connect(monitor, AgentSettingsService.MonitorPort);
                    sock.Disconnect(false);
                    // The returned name includes any appended domain; any failure leaves result
                    // empty, which the caller reports as no working monitor.
                    result = monitor;
                    _logger?.Info($"Соединение с монитором {monitor} установлено!");
                }
                catch (SocketException e)
                {
                    _logger?.Error($"Команда перенастроиться на монитор {monitor} не будет выполнена, невозможно установить соединение \r\n{e.Message}");
                }
                catch (Exception e)
                {
                    _logger?.Error(e.Message);
                }
            }
            return result;
        }

    }
}
