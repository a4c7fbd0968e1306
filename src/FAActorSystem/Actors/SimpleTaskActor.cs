/*
 * Handles agent tasks by replying to the monitor with fake system data. NewAgentId messages
 * replace the stored agent id. SIMPLE_TASK messages are routed by their Type: registration goes to
 * the scheduler PID given to the constructor, and information requests are built by the
 * IFakeDataManager and sent to the monitor PID it resolves for the agent. Installed-product
 * replies are delayed by a random time through ReenterAfter. Any other message is ignored.
 */
using Ascon.CSC.Common;
using Ascon.CSC.Grpc;
using FakeAgent.FakeData;
using FakeAgent.Helpers;
using Google.Protobuf.WellKnownTypes;
using Microsoft.Extensions.Logging;
using NLog;
using Proto;
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using Ascon.CSC.DCTX;
using System.Net.NetworkInformation;

namespace FakeAgent.FAActorSystem.Actors
{
    public class SimpleTaskActor : IActor
    {
        Logger _logger;
        LogFactory _logFactory;
        IFakeDataManager _fakeDataManager;
        /// <summary>
        /// Scheduler actor that receives RegisterSignal; it is fixed when the actor is built.
        /// </summary>
        PID _agentScheduler { get; set; }
        public string AgentId { get; set; } = string.Empty;
        public string HostName { get; set; } = string.Empty;
        public Microsoft.Extensions.Logging.ILogger? Logger { get; set; }
        public FASeparateFileLogger FileLogger { get; set; }
        /// <summary>
        /// A null logFactory leaves _logger null, and every _logger call below is null-conditional.
        /// The agent id and host name start as the data manager's values.
        /// </summary>
        public SimpleTaskActor(LogFactory logFactory, IFakeDataManager fakeDataManager, PID scheduler)
        {
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("SimpleTaskActor");
            _agentScheduler = scheduler;

            AgentId = _fakeDataManager.AgentID;
            HostName = _fakeDataManager.HostName;
        }


        public Task ReceiveAsync(IContext context)
        {
            if (context.Message is NewAgentId newAgentId)
            {
                AgentId = newAgentId.AgentId;
                return Task.CompletedTask;
            }

            #region Определение типа задания
            string application = string.Empty;
            SIMPLE_TASK? simple_task = null;
            if (context.Message is SIMPLE_TASK pureSimpleTask)
            {
                simple_task = pureSimpleTask;
                // The Application header is read only when headers exist; it decides the Force
                // flag for installed products.
                if (context.Headers.Count > 0)
                {
                    application = context.Headers.GetOrDefault("Application") ?? "";
                }
            }

            // Messages that are neither NewAgentId nor SIMPLE_TASK stop here without a reply.
            if (simple_task == null) return Task.CompletedTask;
            #endregion

            // An empty AgentId or HostName falls back to the data manager, so a reply always
            // carries some id and host.
            var agentId = string.IsNullOrEmpty(AgentId) ? _fakeDataManager.AgentID.ToString() : AgentId;
            var hostName = string.IsNullOrEmpty(HostName) ? _fakeDataManager.HostName : HostName;
            // The monitor target is resolved from the effective agent id, which may be the one set
            // by NewAgentId.
            var monitorPID = _fakeDataManager.GetMonitorPid(agentId);

            #region Отправляем в соответствии с типом
            switch (simple_task.Type)
            {
                case SimpleTaskType.Registration:
                    // Registration goes to the scheduler actor, not the monitor, and carries the
                    // same effective id and host.
                    context.Send(_agentScheduler, new RegisterSignal { AgentId = agentId, HostName = hostName });
                    break;
                case SimpleTaskType.SystemSettings:
                    context.Send(monitorPID, _fakeDataManager.GetSysSettings(hostName, agentId));
                    _logger?.Info($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    Logger?.LogInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    FileLogger?.WriteInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    break;
                case SimpleTaskType.SecureNet:
                    context.Send(monitorPID, _fakeDataManager.GetNetSettings(hostName, agentId));
                    _logger?.Info($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    Logger?.LogInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    FileLogger?.WriteInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    break;
                case SimpleTaskType.VideoInfo:
                    context.Send(monitorPID, _fakeDataManager.GetVideoSettings(hostName, agentId));
                    _logger?.Info($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    Logger?.LogInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    FileLogger?.WriteInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    break;
                case SimpleTaskType.InstalledProducts:
                    // Random.Next(1000, 20000) gives 1000 to 19999 ms, because the upper bound is
                    // exclusive. ReenterAfter runs the callback in the actor's context once the
                    // delay finishes, so later messages are processed in the meantime. The
                    // callback uses the agentId, hostName and application values captured when
                    // this task arrived.
                    context.ReenterAfter(Task.Delay(new Random().Next(1000, 20000)), () =>
                    {
                        INSTALLED_PRODUCTS products = _fakeDataManager.GetInstalledProducts(hostName, agentId);
                        // The match is a case-insensitive substring test: an Application header of
                        // "AdminConsole" sets Force to true, and an empty header leaves Force as
                        // the data manager set it.
                        if (application.Contains("console", StringComparison.InvariantCultureIgnoreCase))
                        {
                            products.Force = true;
                        }
                        context.Send(monitorPID, products);
                        _logger?.Info($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                        Logger?.LogInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                        FileLogger?.WriteInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    });
                    break;
                case SimpleTaskType.InstalledProductDifference:
                    context.ReenterAfter(Task.Delay(new Random().Next(1000, 20000)), () =>
                    {
                        INSTALLED_PRODUCTS products = _fakeDataManager.GetInstalledProductsDifference(hostName, agentId);
                        // Difference replies always go out with Force false, whatever the
                        // Application header says.
                        products.Force = false;
                        context.Send(monitorPID, products);
                        _logger?.Info($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                        Logger?.LogInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                        FileLogger?.WriteInfo($"Запрошенная информация {simple_task.Type} отправлена {hostName} от агента {agentId} PID {monitorPID}");
                    });
                    break;
                case SimpleTaskType.InstalledProductsRequest:
                    // Only a summary is sent here: the product count, a 32-bit hash of the list, a
                    // new upper-case GUID in "D" format as the request id, and the current UTC
                    // time. The product list itself is not sent.
                    INSTALLED_PRODUCTS installedProducts = _fakeDataManager.GetInstalledProducts(hostName, agentId);
                    context.Send(monitorPID, new INSTALLED_PRODUCTS_REQUEST
                    {
                        AgentId = agentId,
                        RequestId = Guid.NewGuid().ToString("D").ToUpper(),
                        RequestAt = DateTime.Now.ToUniversalTime().ToTimestamp(),
                        InstalledProductsCount = installedProducts.Items.Count(),
                        Difference = false,
                        Hash = installedProducts.GetHashCodeProducts32()
                    });
                    _logger?.Info($"Запрос на отправку информации об установленном ПО ({installedProducts.Items.Count()}) отправлен {monitorPID} от агента {agentId}");
                    Logger?.LogInfo($"Запрос на отправку информации об установленном ПО ({installedProducts.Items.Count()}) отправлен {monitorPID} от агента {agentId}");
                    FileLogger?.WriteInfo($"Запрос на отправку информации об установленном ПО ({installedProducts.Items.Count()}) отправлен {monitorPID} от агента {agentId}");
                    break;
                // Unregister tasks are accepted and produce no reply or signal.
                case SimpleTaskType.Unregister:
                    break;

                default:
                    break;
            }
            #endregion
            return Task.CompletedTask;
        }
    }
}
