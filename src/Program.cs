using Ascon.CSC.Common;
using Ascon.CSC.DCTX;
using Ascon.CSC.Grpc;
using FakeAgent.Core;
using FakeAgent.FakeData;
using FakeAgent.Helpers;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NLog;
using NLog.Config;
using Proto;
using System.Net;
using System.Text;

namespace FakeAgent
{
    internal class Program
    {
        // Операционная система
        public static PlatformID OSEmulation { get; private set; } = PlatformID.Win32NT;
        // ID агента
        public static Guid AgentID { get; private set; } = Guid.NewGuid();
        // Версия агента
        public static Version FakeVersion { get; private set; } = new Version(5, 1, 0, 25);
        // Хост монитора
        public static string MonitorHost { get; private set; } = "csc-monitor";
        // Имя хоста
        public static string HostName { get; private set; } = string.Empty;
        // IP агента
        public static string HostIP { get; private set; } = string.Empty;
        // Распределённая диагностика
        public static bool Monitoring { get; private set; } = false;
        // Логер приложения
        public static ILogger? Logger { get; private set; }
        // Фабрика Nlog
        public static LogFactory LoggerFactory { get; private set; }

        /// <summary>
        /// Старт программы
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            var configName = "FNLog.Windows.config";
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                configName = "FNLog.Linux.config";
            var workDirectory = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
            LogManager.Configuration = new XmlLoggingConfiguration(Path.Combine(workDirectory, configName));
            LoggerFactory = LogManager.LogFactory;
            Logger = LoggerFactory.GetCurrentClassLogger();
            var assemblyVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            Logger.Info("+-----------------------------------------------+");
            Logger.Info("|{0,-10}Start FakeAgent {1,-20} |", "", $"({assemblyVersion})");
            Logger.Info("+-----------------------------------------------+");
            Logger.Info("Удаляем старые логи...");
            FASeparateFileLogger.Clear();
            Logger.Info("Cтарые логи удалены!");

            CommonData.ProtoPort = 7181;
            HostName = NetworkFunctions.GetHostName();
            Logger.Info("HostName: " + HostName);

            ArgumentsProcessing(args);

            AgentSettingsService.AgentSettings.MonitorHost = Program.MonitorHost;
            HostIP = AgentSettingsService.IPAddress; 
            Logger.Info($"HostName: {HostName}; IP: {HostIP}");
            Host.CreateDefaultBuilder(args)
                .ConfigureServices((context, services) =>
                {
                    services.AddSingleton(LoggerFactory);
                    services.AddSingleton<IFakeDataManager>(service =>
                    {
                        var fakeDataManager = new FakeDataManager(workDirectory, LoggerFactory)
                        {
                            HostName = HostName,
                            HostIP = HostIP,
                            MonitorHost = Program.MonitorHost,
                            FakeVersion = FakeVersion,
                            OSEmulation = OSEmulation,
                            AgentID = AgentID.ToString("D").ToUpper()
                        };

                        if (_multiCount > 1)
                            fakeDataManager.MultiAgentCount = _multiCount;

                        return fakeDataManager;
                    }); 
                    if (_multiCount > 1)
                        services.AddHostedService<MultiAgentWorker>();
                    else
                        services.AddHostedService<AgentWorker>();
                }).Build().Run();
        }

        // Анализатор памяти
        public static HeapAnalyzer HeapAnalyzer { get; private set; } = new HeapAnalyzer();
        // Старт программы (сбрасывется после завершения инициализации свойств агента)
        public static bool OnStartup = true;
        // PID объекта десрибинации сообщений (для сообщений имузиультных к контексту)
        public static PID? AgentShedulerPID = null;
        // PID объекта монитора
        public static PID? MonitorPID = null;
        // PID объекта диспетчера сообщений
        public static PID? AgentMessageDispather = null;

        private static void ArgumentsProcessing(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                // новый параметр всегда начинается с дефиса
                if (args[i].StartsWith("-"))
                {
                    switch (args[i])
                    {
                        // Ключи Id 
                        case "-id" or "-ID":
                            if (i + 1 < args.Length)
                            {
                                i++;
                                if (Guid.TryParse(args[i], out Guid id))
                                {
                                    AgentID = id;
                                    Logger?.Info($"Присвовен AgentID: {AgentID}");
                                    break;
                                }
                                else
                                    Logger?.Warn($"Переданный AgentID: {args[i]} не распознан как GUID. AgentID будет сгенерирован.");
                            }
                            else
                                Logger?.Warn($"Для присвоения AgentID за аргументом {args[i]} должен следовать GUID. AgentID будет сгенерирован.");
                            AgentID = Guid.NewGuid();
                            Logger?.Info($"Сгенерирован новый AgentID: {AgentID}");
                            break;

                        // Эмуляция линуксовых OS
                        case "-l" or "-L":
                            OSEmulation = PlatformID.Unix;
                            Logger?.Info($"Заданный OSEmulation: {OSEmulation}");
                            break;

                        // Эмуляция виндовых OS
                        case "-w" or "-W":
                            OSEmulation = PlatformID.Win32NT;
                            Logger?.Info($"Заданный OSEmulation: {OSEmulation}");
                            break;

                        // Ключи Verion
                        case "-v" or "-V":
                            if (i + 1 < args.Length)
                            {
                                i++;
                                if (Version.TryParse(args[i], out Version? version))
                                {
                                    FakeVersion = version;
                                    Logger?.Info($"Задана FakeVersion: {FakeVersion}");
                                }
                                else
                                    Logger?.Warn($"Переданная FakeVersion: {args[i]} не распознан как Version. FakeVersion будет задана по умолчанию.");
                            }
                            else
                                Logger?.Warn($"Для присвоения FakeVersion за аргументом {args[i]} должен следовать Version формата '1.2.3.4'. FakeVersion будет задана по умолчанию.");
                            break;

                        // Ключи Hostname 
                        case "-h" or "-H":
                            if (i + 1 < args.Length)
                            {
                                i++;
                                MonitorHost = args[i].Trim('\'');
                            }
                            else
                                Logger?.Warn($"Для присвоения Hostname за аргументом {args[i]} должен следовать строка формата 'csc-monitor'. Hostname будет задана по умолчанию.");
                            break;

                        // Ключ распределённой диагностики
                        case "-monitoring":
                            Monitoring = true;
                            break;

                        // Ключи multicount
                        case "-m" or "-M":
                            if (i + 1 < args.Length)
                            {
                                i++;
                                if (!int.TryParse(args[i].Trim('\''), out _multiCount))
                                    _multiCount = 1;
                            }
                            else
                                Logger?.Warn($"Для присвоения MultiCount за аргументом {args[i]} должено следовать число. Hostname будет задана по умолчанию: {_multiCount}.");
                            break;
                    }
                }
            }

            var argsInfo = new StringBuilder();
            argsInfo.AppendLine("\nПараметры запуска:");
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(AgentID), AgentID));
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(HostName), HostName));
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(HostIP), HostIP));
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(OSEmulation), OSEmulation));
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(FakeVersion), FakeVersion.ToString()));
            argsInfo.AppendLine(string.Format("\t{0,-15}{1}", nameof(MonitorHost), MonitorHost));
            if (_multiCount > 1)
                argsInfo.AppendLine(string.Format("\t{0,-15}{1}", "MultiCount", _multiCount));

            Logger?.Info(argsInfo.ToString());
        }

        private static int _multiCount = 1;
    }
}
