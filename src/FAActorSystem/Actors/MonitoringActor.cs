using Ascon.CSC.Common;

using Microsoft.Extensions.Logging;

using NLog;

using Proto;
using Proto.Timers;

using System.Diagnostics;
using System.Runtime;
using System.Text;

namespace FakeAgent.FAActorSystem.Actors
{

    public class MonitoringParametrs
    {
        public int Period { get; set; } = 15;
    }

    public class MonitoringActor : IActor
    {
        private Logger? _logger;
        private LogFactory? _logFactory;
        private MonitoringParametrs _parametrs;

        private CancellationTokenSource? _token;
        private Process _process;

        public Microsoft.Extensions.Logging.ILogger? Logger { get; set; }

        public MonitoringActor(LogFactory logFactory, MonitoringParametrs parametrs)
        {
            _logFactory = logFactory;
            _logger = _logFactory?.GetLogger("MonitoringActor");
            _parametrs = parametrs;
            _process = Process.GetCurrentProcess();
        }

        /// <summary>
        /// Обработка сообщений актора мониторинга
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        public Task ReceiveAsync(IContext context)
        {
            switch (context.Message)
            {
                case Started: // Запустить процедуру мониторинга
                    var scheduler = new Scheduler(context);
                    _token = scheduler.SendRepeatedly(TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(_parametrs.Period), context.Self, new CollectData());

                    break;

                case Stopping: // Остановка процедуры мониторинга
                    _token!.Cancel();
                    _logger?.Info("MonitoringActor остановлен");
                    break;

                case CollectData: // сбор данных
                    try
                    {
                        GC.Collect();
                        CollectingData();
                    }
                    catch (Exception ex)
                    {
                        _logger?.Error($"Ошибка во время сбора мониторинга!\n{ex}");
                    }
                    break;
                default:
                    break;
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Сбор данных
        /// </summary>
        private void CollectingData()
        {
            /*
                * GetTotalMemory вернул количество байт, которые в данный момент считаются выделенными в управляемой куче. 
                Значение forceFullCollection имело значение false, поэтому это значение может не отражать точное значение.
            
                TotalAvailableMemoryBytes (Только для чтения): возвращает объем памяти, считающийся доступным для 
                    выделения известным в данный момент сборщиком мусора, в байтах.

                HeapSizeBytes (Только для чтения): возвращает размер управляемой кучи в байтах. 
                
                FragmentedBytes (Только для чтения): возвращает объем фрагментации памяти в байтах. Возвращается общее 
                число байт, для которого выполняются циклы сборки мусора, но не является производным или проблемой, 
                вызванной фрагментацией свободного пространства.
                
                HighMemoryLoadThresholdBytes (Только для чтения): возвращает порог нагрузки памяти в байтах, 
                после превышения которого среда выполнения в LOH выполняет циклы сборки мусора для выделения памяти.

                MemoryLoadBytes (Только для чтения): возвращает предполагаемую загрузку памяти в байтах на момент 
                последней сборки мусора.
            */

            var sb = new StringBuilder();

            GCMemoryInfo GCMemInfo = GC.GetGCMemoryInfo();

            _process.Refresh();

            sb.AppendLine("\nДанные мониторинга:");
            sb.AppendLine($"ProcessName:____________________{_process.ProcessName}");
            sb.AppendLine("GC:");
            sb.AppendLine($"GetTotalMemory:_________________{FormatBytes(GC.GetTotalMemory(false))}");
            sb.AppendLine($"TotalAvailableMemoryBytes:______{FormatBytes(GCMemInfo.TotalAvailableMemoryBytes)}");
            sb.AppendLine($"HeapSizeBytes:__________________{FormatBytes(GCMemInfo.HeapSizeBytes)}");
            sb.AppendLine($"FragmentedBytes:________________{FormatBytes(GCMemInfo.FragmentedBytes)}");
            sb.AppendLine($"HighMemoryLoadThresholdBytes:___{FormatBytes(GCMemInfo.HighMemoryLoadThresholdBytes)}");
            sb.AppendLine($"MemoryLoadBytes:________________{FormatBytes(GCMemInfo.MemoryLoadBytes)}");

            sb.AppendLine("Process:");
            sb.AppendLine($"WorkingSet64:___________________{FormatBytes(_process.WorkingSet64)}");  // PerfCounters
            sb.AppendLine($"MaxWorkingSet:__________________{FormatBytes(_process.MaxWorkingSet)}");
            sb.AppendLine($"PeakWorkingSet64:_______________{FormatBytes(_process.PeakWorkingSet64)}");
            sb.AppendLine($"VirtualMemorySize64:____________{FormatBytes(_process.VirtualMemorySize64)}");
            sb.AppendLine($"NonpagedSystemMemorySize64:_____{FormatBytes(_process.NonpagedSystemMemorySize64)}");
            sb.AppendLine($"PagedSystemMemorySize64:________{FormatBytes(_process.PagedSystemMemorySize64)}");
            sb.AppendLine($"PagedMemorySize64:______________{FormatBytes(_process.PagedMemorySize64)}");
            sb.AppendLine($"Threads Count:__________________{_process.Threads.Count}");
            sb.AppendLine();

            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // heap analyzer
                Core.HeapAnalyzer.AnalyzeCurrentProcessHeap();

                // CSC libs
                foreach (var s in Core.HeapAnalyzer.GetCountStartWith("Ascon.", 2))
                {
                    sb.AppendLine(s);
                }
            }

            _logger?.Info(sb.ToString());
            Logger?.LogInfo(sb.ToString());
        }

        private string FormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };

            int i = 0;
            decimal dValue = bytes;

            while (Math.Round(dValue / 1024) >= 1 && i < Suffix.Length - 1)
            {
                dValue /= 1024;
                i++;
            }

            return string.Format("{0:n1} {1}", dValue, Suffix[i]);
        }

        /// <summary>
        /// Сообщение для запуска сбора данных
        /// </summary>
        class CollectData { } 
    }
}
