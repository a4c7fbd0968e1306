using Ascon.CSC.Grpc;

using Proto;

namespace FakeAgent.FakeData
{
	public interface IFakeDataManager
    {
		public PID? MonitorPID { get; set; }
		public PID? AgentMessageDispather { get; set; }
		public Version FakeVersion { get; set; }
		public Version OldVersion { get; set; }
		public bool IsOld => FakeVersion < OldVersion;

		public PlatformID OSEmulation { get; set; }
        public string AgentID { get; set; }
        public string HostName { get; set; }
        public string HostIP { get; set; }
        public string MonitorHost { get; set; }

		public int MultiAgentCount { get; set; }

		// Ид-ктор сообщения. Увеличивается при каждом обращении
		public ulong MessageId { get; }

		#region Работа с данными по агентам
		/// <summary>
		/// Возвращает  ИД-тор сервера мониторинга которому пренадлежит агент. Если не нашел, возвращает MonitorPID
		/// </summary>
		/// <param name="agentId">Ид-ор агента</param>
		/// <returns></returns>
		PID? GetMonitorPid(string agentId);

		/// <summary>
		/// Вызывается системой виджетов чтобы обновить ид-тор сервера мониторинга. Следующим вызовом она отправляет
		/// сообщение MessageType = "UpdateRemoting" с новым IsExit которое обрабатывается в <see cref="FAAgentRemoteClient"/>
		/// </summary>
		/// <param name="pid"></param>
		bool UpdatePid(PID pid);

		void SetMonitorPid(string agentId, PID pid);

		void RemoveMonitorPid(string agentId);
		#endregion

		CommandResult FakeCommand(string descr = "Ненастоящий процесс установки...", bool isRandom = false);

		#region Настройки по агентам
		public INSTALLED_PRODUCTS GetInstalledProducts(string hostname = "", string agentId = "");
		public INSTALLED_PRODUCTS GetInstalledProductsDifference(string hostname = "", string agentId = "");
		public NETS_SETTINGS GetNetSettings(string hostname = "", string agentId = "");
		public SYS_SETTINGS GetSysSettings(string hostname = "", string agentId = "");
		public VIDEOS_SETTINGS GetVideoSettings(string hostname = "", string agentId = "");

		#endregion

	}
}
