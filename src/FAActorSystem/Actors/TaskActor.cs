/*
 * Actor that simulates running a task sent to the agent. On a TASK it logs the task, sends a
 * Received response to the monitor at once and marks the short-info as busy. It then dispatches by
 * command type, filling the same response object through the fake-data manager or forwarding to a
 * simple-task actor. Package-changing commands also report the installed products. The final
 * response is handed to a spawned ResponseActor for delivery, and the short-info is updated with
 * the final state and cleared of busy. A NewAgentId message replaces the agent id used in later
 * responses and monitor lookups.
 */
using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.DCTX.Executers;
using Ascon.CSC.Grpc;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using FakeAgent.FAActorSystem.Commads;
using FakeAgent.FakeData;
using FakeAgent.Helpers;
using NLog;
using Proto;
using Microsoft.Extensions.Logging;

namespace FakeAgent.FAActorSystem.Actors
{
    /// <summary>
    /// Обработка задач
    /// </summary>
    public class TaskActor : IActor
    {
        /// <summary>
        /// Target for Discover, CheckConnect and ExportProduct; when it is null, those commands
        /// report an error instead.
        /// </summary>
        public PID SimpleTaskActor { get; set; }

        public PID AgentShedulerPID { get; set; }

        private NLog.Logger _logger = null;
        private NLog.LogFactory _logFactory = null;
        private IFakeDataManager _fakeDataManager = null;
        /// <summary>
        /// Shared status holder, written by property name with the last state, last task id and
        /// busy flag.
        /// </summary>
        private ShortInfoWrapper _shortInfo;
        /// <summary>
        /// Optional sinks: every log call uses ?., so this logger, FileLogger and the NLog logger
        /// may each be null.
        /// </summary>
        public Microsoft.Extensions.Logging.ILogger Logger { get; set; }

        public FASeparateFileLogger FileLogger { get; set; }

        /// <summary>
        /// Starts from the data manager's id and is replaced by NewAgentId; it goes into every
        /// response and is used to look up the monitor PID.
        /// </summary>
        public string AgentId { get; set; } = string.Empty;

        public string HostName { get; set; } = string.Empty;

        /// <summary>
        /// Agent id and host name are copied once here, so later changes to the manager's AgentID
        /// reach this actor only through a NewAgentId message; logFactory may be null, but
        /// fakeDataManager must not be.
        /// </summary>
        public TaskActor(NLog.LogFactory logFactory, IFakeDataManager fakeDataManager, ShortInfoWrapper shortInfo)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("TaskActor");
            AgentId = _fakeDataManager.AgentID;
            HostName = _fakeDataManager.HostName;
            _shortInfo = shortInfo;
        }
        /// <summary>
        /// All work is synchronous and a completed task is returned, so the mailbox takes the next
        /// message only after a TASK, including its fake execution, has run to the end.
        /// </summary>
        public Task ReceiveAsync(IContext context)
        {
            // Message types other than NewAgentId and TASK match no case and are ignored.
            switch (context.Message)
            {
                case NewAgentId r:
                    AgentId = r.AgentId;
                    break;
                case TASK task:
                    {
                        var str = new System.Text.StringBuilder();
                        str.AppendLine($"-ТИПО- {HostName} Выполнение задания:");
                        // Task id and type are right-aligned in 15-character fields in the log
                        // text.
                        str.AppendLine($"\tID: {task.TaskId, 15}");
                        str.AppendLine($"\tТип: {task.Type.ToString(), 15}");
                        _logger?.Info(str.ToString());
                        // The same text goes to up to three sinks: NLog, the Microsoft ILogger and
                        // the separate file logger.
                        Logger?.LogInfo(str.ToString());
                        FileLogger?.WriteInfo(str.ToString());

                        var responce = new COMMANDRESPONSE
                        {
                            State = CommandState.Received,
                            TaskId = task.TaskId,
                            AgentId = AgentId,
                            Hostname = HostName,
                            ResponseAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime())
                        };

                        // The incoming headers are carried on both the Received envelope and the
                        // final envelope.
                        MessageHeader headers = context.Headers;
                        // A clone is sent because the same responce object is changed below for
                        // the final result; the clone keeps this message at State Received.
                        var rdata = new MessageEnvelope(responce.Clone(), context.Self, headers);
                        // Sent to the monitor PID looked up by the current AgentId, before any
                        // simulated work begins.
                        context.Send(_fakeDataManager.GetMonitorPid(AgentId), rdata);
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.LastState), (int)responce.State);
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.LastTaskId), responce.TaskId);
                        // IsBusy stays true until the final update after the switch.
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.IsBusy), true);

                        // Each branch may set State and Result on the same response; branches that
                        // set neither (ResetMonitor and any unlisted type) leave State at Received
                        // in the final response.
                        switch (task.Type)
                        {
                            case CommandType.Discover:
                            case CommandType.CheckConnect:
                            case CommandType.ExportProduct:
                                if(SimpleTaskActor != null)
                                {
                                    // The cast maps by numeric value, so the SIMPLE_TASK type is
                                    // the SimpleTaskType member with the same number as task.Type;
                                    // State becomes Executed as soon as the message is sent,
                                    // without waiting for the simple task to finish.
                                    context.Send(SimpleTaskActor, new SIMPLE_TASK() { Type = (SimpleTaskType)task.Type });
                                    responce.State = CommandState.Executed;
                                }
                                else
                                {
                                    responce.State = CommandState.Error;
                                    // Error results carry a serialized CommandResult with the code
                                    // 1; the same text and code are used when no products come
                                    // back.
                                    responce.Result = new CommandResult("Ошибка получения данных!", 1).Serialize();
                                }
                                break;
                            case CommandType.ProductsRequest:
                                // No fake execution step here; State is set first because
                                // ProductsRequest returns early unless State is Executed.
                                responce.State = CommandState.Executed;
                                ProductsRequest(context, responce);
                                break;
                            case CommandType.InstallPackage:
                            case CommandType.InstallPackagePrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда установки пакета.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда установки пакета.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда установки пакета.");
                                // Execute leaves State at Executed, Warning or Error;
                                // ProductsRequest then reports products only after Executed, and
                                // may itself turn the state into Error when the product list is
                                // empty.
                                Execute(ref responce, "Ненастоящий процесс установки...", true);
                                ProductsRequest(context, responce);
                                break;
                            case CommandType.RemovePackage:
                            case CommandType.RemovePackagePrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                Execute(ref responce, "Ненастоящий процесс удаления...", true);
                                ProductsRequest(context, responce);
                                break;
                            case CommandType.FixPackage:
                            case CommandType.FixPackagePrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда удаления пакета.");
                                Execute(ref responce, "Ненастоящий процесс переустановки...", true);
                                ProductsRequest(context, responce);
                                break;
                            case CommandType.ReconfigurePackage:
                            case CommandType.ReconfigurePackagePrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда реконфигурации пакета.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда реконфигурации пакета.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда реконфигурации пакета.");
                                // Reconfiguration is simulated only when emulating Windows; any
                                // other emulated platform gets Error with a plain text Result
                                // instead of a serialized CommandResult.
                                if (_fakeDataManager.OSEmulation == PlatformID.Win32NT)
                                {
                                    Execute(ref responce, "Ненастоящий процесс реконфигурации...", true);
                                    ProductsRequest(context, responce);
                                }
                                else
                                {
                                    responce.State = CommandState.Error;
                                    responce.Result = "Архитектура Linux не предусматривает реконфигурацию.";
                                    _logger?.Info("Архитектура Linux не предусматривает реконфигурацию.");
                                    Logger?.LogInfo("Архитектура Linux не предусматривает реконфигурацию.");
                                    FileLogger?.WriteInfo("Архитектура Linux не предусматривает реконфигурацию.");
                                }
                                break;
                            case CommandType.InstallHotfix:
                            case CommandType.InstallHotfixPrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда установки обновления.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда установки обновления.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда установки обновления.");
                                // Same platform rule as reconfiguration: only Win32NT emulation
                                // runs the fake hotfix step and reports products.
                                if (_fakeDataManager.OSEmulation == PlatformID.Win32NT)
                                {
                                    Execute(ref responce, "Ненастоящий процесс установки обновления...", true);
                                    ProductsRequest(context, responce);
                                }
                                else
                                {
                                    _logger?.Info("Архитектура Linux не предусматривает установку патчей.");
                                    Logger?.LogInfo("Архитектура Linux не предусматривает установку патчей.");
                                    FileLogger?.WriteInfo("Архитектура Linux не предусматривает установку патчей.");
                                    responce.State = CommandState.Error;
                                    responce.Result = "Архитектура Linux не предусматривает установку патчей.";
                                }
                                break;
                            case CommandType.RunScript:
                            case CommandType.RunScriptPrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется скрипт.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется скрипт.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется скрипт.");
                                // Script, file-run, copy and config-file commands run the fake
                                // step but do not report products.
                                Execute(ref responce, "Ненастоящий процесс выполнения скрипта...", true);
                                break;
                            case CommandType.RunFile:
                            case CommandType.RunFileElevate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется запуск файла.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется запуск файла.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется запуск файла.");
                                Execute(ref responce, "Ненастоящий процесс запуска файла...", true);
                                break;
                            case CommandType.CopyFile:
                            case CommandType.CopyFilePrivate:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется копирование файла.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется копирование файла.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется копирование файла.");
                                Execute(ref responce, "Ненастоящий процесс копирования файла...", true);
                                break;
                            // Only logs; no fake step runs and State stays Received.
                            case CommandType.ResetMonitor:
                                _logger?.Info("-ТИПО- " + HostName + " Смена монитора.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Смена монитора.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Смена монитора.");
                                break;
                            case CommandType.InstallConfigFile:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда установки конфигурационого файла.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда установки конфигурационого файла.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда установки конфигурационого файла.");
                                Execute(ref responce, "Ненастоящий процесс установки конфигурационого файла...", true);
                                break;
                            case CommandType.RemoveConfigFile:
                                _logger?.Info("-ТИПО- " + HostName + " Выполняется команда удаления конфигурационого файла.");
                                Logger?.LogInfo("-ТИПО- " + HostName + " Выполняется команда удаления конфигурационого файла.");
                                FileLogger?.WriteInfo("-ТИПО- " + HostName + " Выполняется команда удаления конфигурационого файла.");
                                Execute(ref responce, "Ненастоящий процесс удаления конфигурационого файла...", true);
                                break;
                            default:
                                break;
                        }
                        _logger?.Info($"Результат выполнения  [{HostName}] [{task.Type}: {responce.State}]");
                        Logger?.LogInfo($"Результат выполнения  [{HostName}] [{task.Type}: {responce.State}]");
                        FileLogger?.WriteInfo($"Результат выполнения  [{HostName}] [{task.Type}: {responce.State}]");
                        // Refreshed so the final response carries the completion time, not the
                        // time of receipt.
                        responce.ResponseAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
                        // The response itself is wrapped here, not a clone; nothing changes it
                        // after this point.
                        rdata = new MessageEnvelope(responce, context.Self, headers);
                        // Delivery goes to a child ResponseActor, with the monitor PID resolved
                        // now, the numbers 10 and 20 passed as given, plus the agent id and
                        // loggers; this actor does not wait for the delivery.
                        context.Spawn(Props.FromProducer(() => new ResponseActor(_fakeDataManager.GetMonitorPid(AgentId), rdata, 10, 20, AgentId, _logger) { FileLogger = FileLogger}));
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.LastState), (int)responce.State);
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.LastTaskId), responce.TaskId);
                        // Clears busy once the final response has been handed off, whatever its
                        // state.
                        _shortInfo.SetPropertyByName(nameof(LastTaskInfo.IsBusy), false);
                        break;
                    }
            }

            return Task.CompletedTask;
        }


        /// <summary>
        /// Maps the fake command's outcome onto the response: a normal return gives Executed with
        /// the serialized result, a WarningException gives Warning, and any other exception gives
        /// Error. In both failure cases the exception is wrapped in a CommandResult, and
        /// WarningException is caught first, so it never lands in the Error branch.
        /// </summary>
        private void Execute(ref COMMANDRESPONSE response, string mess, bool isRandom = false)
        {
            try
            {
                // isRandom is passed straight through to FakeCommand; every call in this actor
                // passes true.
                response.Result = _fakeDataManager.FakeCommand(mess, isRandom).Serialize();
                response.State = CommandState.Executed;
            }
            catch (WarningException ex)
            {
                response.Result = new CommandResult(ex).Serialize();
                response.State = CommandState.Warning;
            }
            catch (Exception ex)
            {
                response.Result = new CommandResult(ex).Serialize();
                response.State = CommandState.Error;
            }
        }


        /// <summary>
        /// Заполнение списка установленных продуктов
        /// </summary>
        private void ProductsRequest(IContext context, COMMANDRESPONSE responce)
        {
            // Nothing is sent unless the previous step left State at Executed, so a failed or
            // warned fake step does not report products.
            if(responce.State != CommandState.Executed)
                return;

            var products = _fakeDataManager.GetInstalledProducts(HostName, AgentId);
            // An empty product list turns an otherwise successful command into Error.
            if (products.Items.Count > 0)
            {
                // When IsOld is true the full product list is sent directly; otherwise only a
                // summary request is sent, carrying the count and a 32-bit hash of the list.
                if (_fakeDataManager.IsOld)
                {
                    context.Send(_fakeDataManager.GetMonitorPid(AgentId), products);
                    _logger?.Info("Отправлен список продуктов.");
                    Logger?.LogInfo("Отправлен список продуктов.");
                    FileLogger?.WriteInfo("Отправлен список продуктов.");
                }
                else
                {
                    // RequestId is a fresh GUID in hyphenated D format, upper-cased (for example
                    // 3F2504E0-4F89-11D3-9A0C-0305E82C3301); Difference is always false here.
                    context.Send(_fakeDataManager.GetMonitorPid(AgentId), new INSTALLED_PRODUCTS_REQUEST()
                    {
                        AgentId = AgentId,
                        RequestId = Guid.NewGuid().ToString("D").ToUpper(),
                        RequestAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime()),
                        InstalledProductsCount = products.Items.Count(),
                        Difference = false,
                        Hash = DCTXCommon.GetHashCodeProducts32(products)
                    });
                        
                    _logger?.Info("Отправлен запрос на отправку списка продуктов.");
                    Logger?.LogInfo("Отправлен запрос на отправку списка продуктов.");
                    FileLogger?.WriteInfo("Отправлен запрос на отправку списка продуктов.");
                }
                responce.State = CommandState.Executed;
            }
            else
            {
                responce.State = CommandState.Error;
                responce.Result = new CommandResult("Ошибка получения данных!", 1).Serialize();
            }
        }

    }
}
