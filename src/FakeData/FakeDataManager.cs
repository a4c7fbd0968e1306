using Ascon.CSC.Grpc;
using Google.Protobuf.WellKnownTypes;

using NLog;
using Proto;
using System.Text.Json;
using System.Collections.Concurrent;

namespace FakeAgent.FakeData
{

    public class FakeDataManager : IFakeDataManager
	{
		public PID? MonitorPID { get; set; }
		public PID? AgentMessageDispather { get; set; }


		private Logger _logger;
        private LogFactory _logFactory;
        private string _workDirectory;
		private JsonSerializerOptions _options = new() { WriteIndented = true };
		private SYS_SETTINGS _sysSettings = new();
		private List<NET_SETTINGS> _netSettings = new();
		private List<VIDEO_SETTINGS> _videoSettings = new();
		private List<INSTALLED_PRODUCT> _installedProducts = new();
		private ConcurrentDictionary<string, PID> _monitorPids = new();
		private Random _random = new();
		private ulong _messageId = 0;

		public Version OldVersion { get; set; } = new Version(5, 1, 0, 51);
		public Version FakeVersion { get; set; }
		public PlatformID OSEmulation { get; set; }
		public bool IsOld => FakeVersion < OldVersion;
		public string AgentID { get; set; }
		public string HostName { get; set; }
		public string HostIP { get; set; }
		public string MonitorHost { get; set; }
		public int MultiAgentCount { get; set; } = 1;

		// Ид-ктор сообщения. Увеличивается при каждом обращении
		public ulong MessageId => Interlocked.Increment(ref _messageId);

		public FakeDataManager(string workDirectory, LogFactory logFactory)
		{
			_logFactory = logFactory;
			_logger = _logFactory.GetCurrentClassLogger();
			_workDirectory = Path.Combine(workDirectory, "FakeData");

			try
			{
				var fName = Path.Combine(_workDirectory, "NetInfo.json");
				_netSettings = JsonSerializer.Deserialize<List<NET_SETTINGS>>(File.ReadAllText(fName)) ?? new();
				fName = Path.Combine(_workDirectory, Program.OSEmulation == PlatformID.Win32NT ? "SysInfo.json" : "SysInfoLinux.json");
				_sysSettings = JsonSerializer.Deserialize<SYS_SETTINGS>(File.ReadAllText(fName)) ?? new();
				_sysSettings.AgentId = Program.AgentID.ToString();
				_sysSettings.HostName = Program.HostName;
				fName = Path.Combine(_workDirectory, "VideoInfo.json");
				_videoSettings = JsonSerializer.Deserialize<List<VIDEO_SETTINGS>>(File.ReadAllText(fName)) ?? new();
				fName = Path.Combine(_workDirectory, "Products.json");
				_installedProducts = JsonSerializer.Deserialize<List<INSTALLED_PRODUCT>>(File.ReadAllText(fName)) ?? new();
			}
			catch (Exception ex) { _logger.Error($"Не удалось прочитать данные из {_workDirectory}: {ex.Message}"); }
		}

		#region Работа с данными по агентам
		/// <summary>
		/// Возвращает  ИД-тор сервера мониторинга которому пренадлежит агент. Если не нашел, возвращает MonitorPID
		/// </summary>
		/// <param name="agentId">Ид-ор агента</param>
		/// <returns></returns>
		public PID? GetMonitorPid(string agentId)
		{
			if (_monitorPids.TryGetValue(agentId, out PID? pid) && pid != null)
				return pid;
			else
				return MonitorPID;
		}

		/// <summary>
		/// Вызывается системой виджетов чтобы обновить ид-тор сервера мониторинга. Следующим вызовом она отправляет
		/// сообщение MessageType = "UpdateRemoting" с новым IsExit которое обрабатывается в <see cref="FAAgentRemoteClient"/>
		/// </summary>
		/// <param name="pid"></param>
		public bool UpdatePid(PID pid)
		{
			KeyValuePair<string, PID> kvp = default;
			foreach(var kv in _monitorPids)
            {
				if(kv.Value.Id == pid.Id)
                {
					kvp = kv;
					break;
                }
            }
			if (kvp.Value == null)
				return false;
			if (kvp.Value.Equals(pid))
				return true;

			return _monitorPids.TryUpdate(kvp.Key, pid, kvp.Value);
		}

		/// <summary>
		/// Устанавливет ид-тор сервера мониторинга для агента. <see cref="FAAgentRemoteClient"/> вызывает этот метод при запросе
		/// сообщения MessageType = "Monitor". <see cref="FAAgentRemoteClient"/> вычитывает ид-тор сервера мониторинга из сообщения.
		/// </summary>
		/// <param name="agentId">Ид-тор агента</param>
		/// <param name="pid">Идон сервера мониторинга</param>
		public void SetMonitorPid(string agentId, PID pid)
		{
            _monitorPids.TryAdd(agentId, pid);
		}

		/// <summary>
		/// Удаляет из коллекции запись по ид-тору агента. <see cref="FAAgentRemoteClient"/> вызывает этот метод при передаче
		/// сообщения MessageType = "Monitor".
		/// </summary>
		/// <param name="agentId"></param>
		public void RemoveMonitorPid(string agentId)
        {
            _monitorPids.TryRemove(agentId, out var pid);
        }
		#endregion

		#region Настройки по агентам
		public SYS_SETTINGS GetSysSettings(string hostname = "", string agentId = "")
		{
			var settings = _sysSettings.Clone();
			settings.HostName = string.IsNullOrEmpty(hostname) ? Program.HostName : hostname;
			settings.AgentId = string.IsNullOrEmpty(agentId) ? Program.AgentID.ToString() : agentId;
			return settings;
		}

		public NETS_SETTINGS GetNetSettings(string hostname = "", string agentId = "")
		{
			var result = new NETS_SETTINGS
			{
				AgentId = string.IsNullOrEmpty(agentId) ? Program.AgentID.ToString() : agentId,
				HostName = string.IsNullOrEmpty(hostname) ? Program.HostName : hostname
			};

			foreach (var item in _netSettings.Select(s => s.Clone()))
			{
				item.ObtainedAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
				result.Items.Add(item);
			}

			return result;
		}

		public VIDEOS_SETTINGS GetVideoSettings(string hostname = "", string agentId = "")
		{
			var result = new VIDEOS_SETTINGS
			{
				AgentId = string.IsNullOrEmpty(agentId) ? Program.AgentID.ToString() : agentId,
				HostName = string.IsNullOrEmpty(hostname) ? Program.HostName : hostname
			};

			foreach (var item in _videoSettings.Select(s => s.Clone()))
			{
				item.ObtainedAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
				result.Items.Add(item);
			}

			return result;
		}

		public INSTALLED_PRODUCTS GetInstalledProducts(string hostname = "", string agentId = "")
		{
			var result = new INSTALLED_PRODUCTS
			{
				AgentId = string.IsNullOrEmpty(agentId) ? Program.AgentID.ToString() : agentId,
				HostName = string.IsNullOrEmpty(hostname) ? Program.HostName : hostname,
				Difference = false

			};

			foreach (var item in _installedProducts.Select(p => p.Clone()))
			{
				item.ObtainedAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
				result.Items.Add(item);
			}

			return result;
		}

		public INSTALLED_PRODUCTS GetInstalledProductsDifference(string hostname = "", string agentId = "")
		{
			var result = new INSTALLED_PRODUCTS
			{
				AgentId = string.IsNullOrEmpty(agentId) ? Program.AgentID.ToString() : agentId,
				HostName = string.IsNullOrEmpty(hostname) ? Program.HostName : hostname,
				Difference = true
			};

			for (var i = 0; i < _installedProducts.Count; i++)
			{
				if (_random.Next(101) < 2)
				{
                    var item = _installedProducts[i].Clone();
                    item.ObtainedAt = Timestamp.FromDateTime(DateTime.Now.ToUniversalTime());
					switch (_random.Next(3))
					{
						case 0:
							item.ChangeState = CollectChangeState.Changed;
							break;
						case 1:
							item.ChangeState = CollectChangeState.Added;
							break;
						default:
							item.ChangeState = CollectChangeState.Removed;
							break;
					}

					result.Items.Add(item);
				}
			}

			return result;
		}

		#endregion

		private const int ERROR_CHANCE = 10;
		private const int WARNING_CHANCE = 10;

		public CommandResult FakeCommand(string descr = "Ненастоящий процесс установки...", bool isRandom = false)
		{
			var time = _random.Next(1000, 20000);
			_logger.Info($"{descr} ({time})");

			Task.Delay(time).Wait();
			if(isRandom)
            {
				var chance = _random.Next(100);
				if (chance < ERROR_CHANCE)
				{
					throw new Exception($"Ненастоящая ошибка при выполнении команды, эмулирует ошибку при выполнении команды. Шанс ошибки {ERROR_CHANCE}%");
				}
				chance -= ERROR_CHANCE;
				if(chance < WARNING_CHANCE)
                {
					throw new Ascon.CSC.DCTX.Executers.WarningException($"Ненастоящее предупреждение при выполнении команды, эмулирует завершение выполнения команды с предупреждением. Шанс предупреждения {WARNING_CHANCE}%");
				}
			}

			return new()
			{
				Type = 1,
				Value = descr,
			};

		}
	}
}
