/*
 * Agent actor that handles monitor greetings. It stops itself on StopCommand, and for a HELLO it
 * logs whether the sender's address matches the configured monitor host. No reply is sent here.
 */
using Ascon.CSC.Grpc;

using FakeAgent.FAActorSystem.Commads;
using FakeAgent.FakeData;

using NLog;

using Proto;

namespace FakeAgent.FAActorSystem.Actors
{
    public class HelloActor : IActor
    {
        private Logger? _logger;
        private LogFactory? _logFactory;
        private IFakeDataManager _fakeDataManager;

        public Helpers.FASeparateFileLogger? FileLogger { get; set; }

        public HelloActor(LogFactory logFactory, IFakeDataManager fakeDataManager)
        {
           
            _fakeDataManager = fakeDataManager;
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("HelloActor");
        }

        public Task ReceiveAsync(IContext context)
        {
            // остановка актора агента
            if (context.Message is StopCommand)
            {
                context.Stop(context.Self);
                return Task.CompletedTask;
            }

            // получено приветствие
            if (context.Message is HELLO hm)
            {
                _logger?.Warn($"Получено сообщение HELLO {hm}");
                // The sender match is case-insensitive through ToLower. A HELLO from any other
                // sender is only logged by the line above.
                if (hm.Sender.ToLower() == "monitor")
                {
                    // ответить на приветствие (в зависимости от настроек спросить или нет проверку адреса монитора)
                    if (_fakeDataManager.MonitorHost.Equals(hm.Address, StringComparison.InvariantCultureIgnoreCase))
                    {
                        _logger?.Info($"Получено сообщение HELLO");
                        FileLogger?.WriteInfo($"Получено сообщение HELLO");
                    }
                    else
                    {
                        _logger?.Warn("Получено сообщение HELLO от ЧУЖОГО монитора "+ hm.Address +". Сообщение не обрабатывается. ");
                        FileLogger?.WriteWarning($"Получено сообщение HELLO от ЧУЖОГО монитора " + hm.Address + ". Сообщение не обрабатывается. ");
                    }
                }
            }
            return Task.CompletedTask;
        }
    }
}
