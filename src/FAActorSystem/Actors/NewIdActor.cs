/*
 * Handles the command to change the agent ID. It generates a new ID, asks the scheduler passed in
 * at construction to register with it, and notifies its parent with a NewAgentId message.
 * StopCommand stops the actor.
 */
using Ascon.CSC.Common;
using Ascon.CSC.Grpc;

using FakeAgent.FAActorSystem.Commads;
using FakeAgent.FakeData;

using NLog;

using Proto;

namespace FakeAgent.FAActorSystem.Actors
{
    /// <summary>
    /// Актор для нового AgentID (для проведения перерегистрации)
    /// </summary>
    public class NewIdActor : IActor
    {
        private NLog.Logger? _logger;
        private NLog.LogFactory? _logFactory;
        private IFakeDataManager _fakeDataManager;
        private PID _scheduler;

        public FakeAgent.Helpers.FASeparateFileLogger? FileLogger { get; set; }

        public NewIdActor(NLog.LogFactory logFactory, IFakeDataManager fakeDataManager, PID scheduler)
        {


            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("NewIdActor");
            _scheduler = scheduler;
        }

        public Task ReceiveAsync(IContext context)
        {
            // остановка актора агента
            if (context.Message is StopCommand)
            {
                context.Stop(context.Self);
                return Task.CompletedTask;
            }

            // команда на обновление ID агента
            if (context.Message is COMMAND_SET_NEW_AGENTID)
            {
                // The new ID is an uppercase hyphenated GUID of 36 characters. The scheduler
                // receives it as RegisterSignal before the parent receives it as NewAgentId.
                var nId = Guid.NewGuid().ToString("D").ToUpper();
                _logger?.Warn($" Создание нового AgentId {nId}. Отправка нового AgentId Монитору { _fakeDataManager.MonitorHost}.");
                FileLogger?.WriteInfo($"Создание нового AgentId {nId}. Отправка нового AgentId Монитору { _fakeDataManager.MonitorHost}.");
                context.Send(_scheduler, new RegisterSignal() { AgentId=nId});
                // Parent can be null, for example for an actor spawned from the root context, so
                // the notice is sent only when a parent exists.
                if (context.Parent != null) 
                    context.Send(context.Parent, new NewAgentId() { AgentId = nId });
            }
            return Task.CompletedTask;
        }
    }
}
