using Ascon.CSC.Grpc;

using FakeAgent.Helpers;
using FakeAgent.FakeData;

using NLog;

using Proto;


namespace FakeAgent.FAActorSystem.Actors
{
	public class AgentMessageActor : IActor
    {
		private readonly Logger _logger;
		private LogFactory _logFactory;

		private readonly IFakeDataManager _fakeDataManager;

		/// <summary>
		/// Идентификатор агента
		/// </summary>
		public string AgentId { get; set; } = string.Empty;
		public string HostName { get; set; } = string.Empty;
		public FASeparateFileLogger FileLogger { get; set; }

		public AgentMessageActor(LogFactory logFactory, IFakeDataManager fakeDataManager, string agentId, string hostName)
		{
			_fakeDataManager = fakeDataManager;
			_logFactory = logFactory;
			_logger = _logFactory?.GetLogger("AgentMessageActor");
			AgentId = agentId;
			HostName = hostName;

		}

		public Task ReceiveAsync(IContext context)
		{
            switch(context.Message)
                {
				case Commads.StopCommand: // Корректное завершение
					context.Stop(context.Self);
					break;
				case AGENT_MESSAGE message: // пришло сообщение типа MESSAGE

					switch (message.MessageType.ToLower())

					{
						case "version":
							if (context.Sender != null)
								context.Send(context.Sender, new AGENT_MESSAGE { IsRequest = false, MessageType = message.MessageType, Message = _fakeDataManager.FakeVersion.ToString() });
							break;
						case "lowpriority": // Низкий приоритет
							_logger?.Warn("-ТИПО- Запись нового значения параметра LowPriority = true в конфигурационный файл.");
							FileLogger?.WriteInfo("-ТИПО- Запись нового значения параметра LowPriority = true в конфигурационный файл.");
							break;
						case "highpriority": // Высокий приоритет
							_logger?.Warn("-ТИПО- Запись нового значения параметра LowPriority = false в конфигурационный файл.");
							FileLogger?.WriteInfo("-ТИПО- Запись нового значения параметра LowPriority = false в конфигурационный файл.");
							break;
						case "monitor":
							if (message.IsRequest) // Нам известен монитор. Отабтываем его
							{
								var ag = new AGENT_MESSAGE { IsRequest = false, MessageType = message.MessageType, Message = _fakeDataManager.MonitorHost, AgentId = AgentId };
								if (context.Sender == null && message.SenderPID != null && PIDExtensions.TryParse(message.SenderPID, out PID? pid))
									context.Send(pid, ag);
								else if (context.Sender != null)
									context.Send(context.Sender, ag);
								else
								{
									_logger?.Error($"FAAgentMessageDispather.ReceiveAsync(AGENT_MESSAGE {message}) error : Неудалось получить адресс отправителя");
									FileLogger?.WriteInfo($"FAAgentMessageDispather.ReceiveAsync(AGENT_MESSAGE {message}) error : Неудалось получить адресс отправителя");
								}
							}
							break;
						case "dotnet":
							if (message.IsRequest)
							{
								if (context.Sender != null)
									context.Send(context.Sender, new AGENT_MESSAGE { IsRequest = false, MessageType = message.MessageType, Message = "8", AgentId = AgentId });
                                else
                                {
									_logger?.Error($"AgentMessageDispather.ReceiveAsync(AGENT_MESSAGE {message}) error : context.Sender is NULL!!");
									FileLogger?.WriteInfo($"AgentMessageDispather.ReceiveAsync(AGENT_MESSAGE {message}) error : context.Sender is NULL!!");
									break;
								}
								
							}
							break;
					}
					break;
				case AGENT_COMMAND command:
					switch (command.Command)
					{
						case AGENT_COMMAND_TYPE.Log:
							FileLogger?.WriteInfo(command.Data);
							break;
					}
					break;
			}
			return Task.CompletedTask;
		}
    }
}
