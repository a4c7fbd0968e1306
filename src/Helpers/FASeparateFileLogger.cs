using Ascon.CSC.Common;
using NLog.LayoutRenderers;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace FakeAgent.Helpers
{
    public class FASeparateFileLogger
    {
        static Dictionary<string, FASeparateFileLogger> FileLoggers = new Dictionary<string, FASeparateFileLogger>();
        static object _listLocker = new();
        static string[] _logLinuxPath = { "etc", "welletec", "csc", "FakeAgent" };
        static string[] _tempLogLinuxPath = { "tmp", "welletec", "csc", "FakeAgent" };
        static string[] _logWinPath = { "Temp", "CSC", "5", "Logs", "FakeAgent" };
        static string[] _tempLogWinPath = { "Temp", "CSC", "5", "Logs", "FakeAgentTemp" };

        string _dateFormat = "dd.MM.yyyy HH.mm.ss:ffff";
        string _dateFormatShort = "yyyy.MM.dd";
        string _dateFormatShortTest = "yyyy.MM.dd.HH.mm.ss";
        public long MaxLogFileLength = 1024 * 1024;//1mb
        private long _maxTotalLogLength = 1024 * 1024 * 250;//250mb
        public string FullFileName { get { return _fullFileName; } }
        public string LogDirectory
        {
            get
            {
                return _logFile.DirectoryName == null ? "" : _logFile.DirectoryName;
            }
        }
        private DateTime _createFile = DateTime.MinValue;
        private string _agentId;
        private Timer _writeTimer;
        private string _fullFileName;
        private object _fileWriteLocker = new();
        private string _fileNameSource;
        private string _fileName;
        private FileInfo _logFile;
        private ConcurrentQueue<string> _messageQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Задаёт директорию для файлов
        /// </summary>
        /// <param name="fileName">Имя файла лога</param>
        /// <param name="agentId">Id агента</param>
        FASeparateFileLogger(string fileName, string agentId)
        {
            _agentId = agentId;
            _writeTimer = new Timer(WriteQueue, null, TimeSpan.FromMilliseconds(500), TimeSpan.FromMilliseconds(500));
            if (fileName.Contains('.'))
                fileName = fileName.Split('.')[0];
            _fileNameSource = fileName;
            _fileName = $"{_fileNameSource}_{DateTime.Now.ToString(_dateFormatShort).Replace('.', '-')}.log";
            var LogDirectory = "";
            if (OperatingSystem.IsLinux())
                LogDirectory = Path.Combine(_logLinuxPath);
            else
            {
                var disk = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                LogDirectory = Path.Combine(_logWinPath);
                LogDirectory = Path.Combine(disk, LogDirectory);
            }
            LogDirectory = Path.Combine(LogDirectory, _agentId);
            if (!Directory.Exists(LogDirectory))
                Directory.CreateDirectory(LogDirectory);
            _fullFileName = Path.Combine(LogDirectory, _fileName);
            _logFile = new FileInfo(_fullFileName);
            if (_logFile.Exists)
                _createFile = _logFile.CreationTime;
        }

        /// <summary>
        /// Возвращает объект для записи лога
        /// </summary>
        /// <param name="fileName">Имя файла лога</param>
        /// <param name="agentId">Id агента</param>
        /// <returns></returns>
        public static FASeparateFileLogger CreateFileLogger(string fileName, string agentId)
        {
            lock (_listLocker)
            {
                if (!FileLoggers.ContainsKey(agentId))
                    FileLoggers[agentId] = new FASeparateFileLogger(fileName, agentId);
                return FileLoggers[agentId];
            }
        }

        /// <summary>
        /// Возвращает объект добавляющий записи в лог
        /// </summary>
        /// <returns></returns>
        public static FASeparateFileLogger? GetFileLogger(string agentId)
        {
            lock (_listLocker)
            {
                if (FileLoggers.ContainsKey(agentId))
                    return FileLoggers[agentId];
            }
            return null;
        }

        public void Stop()
        {
            _writeTimer.Dispose();
            WriteQueue();
        }
        public string GetLog(DateTime start)
        {
            try
            {
                WriteInfo("[FASFL_Debug] Запрос сборного лога начиная с " + start.ToString("dd.MM.yy"));
                if (Directory.Exists(_logFile.DirectoryName))
                {
                    var fileList = Directory.GetFiles(_logFile.DirectoryName, _fileNameSource + "*.log")
                    .Select((f) => new FileInfo(f))
                    .Where((f) => f.CreationTime > start).OrderBy((f) => f.CreationTime).ToList();
                    WriteInfo($"[FASFL_Debug] Файлов логов: {fileList.Count}");
                    string totalFileName = "";
                    var tempDir = "";
                    if (OperatingSystem.IsLinux())
                        tempDir = Path.Combine(Path.Combine(_tempLogLinuxPath), _agentId);
                    else
                    {
                        tempDir = Path.Combine(_tempLogWinPath);
                        tempDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), tempDir, _agentId);
                    }
                    WriteInfo("[FASFL_Debug] tempDir: " + tempDir);
                    if (!Directory.Exists(tempDir))
                    {
                        Directory.CreateDirectory(tempDir);
                        WriteInfo("[FASFL_Debug] CreateDirectory: " + tempDir);
                    }
                    totalFileName = Path.Combine(tempDir, "total_" + start.ToString("dd.MM.yy") + ".log");
                    WriteInfo("[FASFL_Debug] totalFileName: " + totalFileName);
                    FileInfo totalFile = new FileInfo(totalFileName);
                    totalFile.Create().Close();
                    WriteInfo($"[FASFL_Debug] Create: {totalFile}");
                    lock (_fileWriteLocker)
                    {
                        WriteInfo($"[FASFL_Debug] Begin collected logs....");
                        using (var writeStream = totalFile.OpenWrite())
                        {
                            WriteInfo($"[FASFL_Debug] Open writeStream");
                            AddSpecialMark(writeStream, $"[CombineLogFileInfo] Начало сборного лога. {fileList.Count} лог файлов ");
                            int successCopied = 0;
                            foreach (FileInfo file in fileList)
                            {
                                if (!file.Exists)
                                {
                                    WriteInfo($"[FASFL_Debug] Not exists: {file}");
                                    continue;
                                }
                                if (writeStream.Length > _maxTotalLogLength)
                                {
                                    AddSpecialMark(writeStream, $"[CombineLogFileWarning] Размер запрошенных файлов лога превышает {_maxTotalLogLength} байт");
                                    break;
                                }
                                try
                                {
                                    WriteInfo($"[FASFL_Debug] File: {file}");
                                    using (var readStream = file.OpenRead())
                                    {
                                        WriteInfo($"[FASFL_Debug] Open: {file}");
                                        readStream.CopyTo(writeStream);
                                        successCopied++;
                                        WriteInfo($"[FASFL_Debug] Close: {file}");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    AddSpecialMark(writeStream, $"[CombineLogFileError] Неудачная попытка прочитать файл: '{file.FullName}', Exception: {ex.Message}\n");
                                    WriteInfo($"[FASFL_Debug] Неудачная попытка прочитать файл: '{file.FullName}', Exception: {ex.Message}\n");
                                }
                            }
                            WriteInfo($"[FASFL_Debug] Close writeStream");
                            AddSpecialMark(writeStream, $"[CombineLogFileInfo] Конец сборного лога. Собрано {successCopied} лог файлов ");
                        }
                    }
                    WriteInfo($"[FASFL_Debug] Завершение создания сборного лога.");
                    return totalFileName;
                }
            }
            catch (Exception ex)
            {
                WriteError($"[FASFL_Debug] Ошибка при создании сборного лога: {ex}");
            }
            WriteInfo($"[FASFL_Debug] Не найдена директория: " + _logFile.DirectoryName);
            return string.Empty;
        }
        private static void AddSpecialMark(FileStream writeStream, string message)
        {
            using (Stream markData = ("[MARK] " + message).ToStream())
            {
                markData.CopyTo(writeStream);
            }
        }
        public void WriteInfo(string info)
        {
            _messageQueue.Enqueue($"INFO [{DateTime.Now.ToString(_dateFormat)}]: {info}");
        }
        public void WriteWarning(string warning)
        {
            _messageQueue.Enqueue($"WARNING [{DateTime.Now.ToString(_dateFormat)}]: {warning}");
        }
        public void WriteError(string error)
        {
            _messageQueue.Enqueue($"ERROR [{DateTime.Now.ToString(_dateFormat)}]: {error}");
        }

        public static void Clear()
        {
            string dir = "";
            if (OperatingSystem.IsLinux())
                dir = Path.Combine(_logLinuxPath);
            else
            {
                var disk = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                dir = Path.Combine(_logWinPath);
                dir = Path.Combine(disk, dir);
            }
            if (!Directory.Exists(dir))
                return;
            foreach (var ld in Directory.GetDirectories(dir))
            {
                if (Directory.Exists(ld))
                    Directory.Delete(ld, true);
            }
        }

        private void WriteQueue(object? state = null)
        {
            lock (_fileWriteLocker)
            {
                try
                {
                    while (_messageQueue.TryDequeue(out string? messages))
                    {
                        if (!Directory.Exists(_logFile.DirectoryName))
                            Directory.CreateDirectory(_logFile.DirectoryName);
                        _logFile.Refresh();
                        if (!_logFile.Exists)
                        {
                            _logFile.Create().Close();
                            _createFile = DateTime.Now;
                        }
                        if ((_logFile.Length > MaxLogFileLength) || (_createFile.Day != DateTime.Now.Day))
                        {
                            FileToArchive();
                            _createFile = DateTime.Now;
                        }
                        File.AppendAllLines(_logFile.FullName, new string[] { messages });
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        void FileToArchive()
        {
            if (_logFile == null || _logFile.DirectoryName == null) return;
            var fileNameSource = _logFile.Name.Split('.')[0];
            List<FileInfo> fileList = Directory.GetFiles(_logFile.DirectoryName, fileNameSource + "*.log")
                   .Select((f) => new FileInfo(f))
                   .OrderBy((f) => f.CreationTime).ToList();
            var strIndx = "";
            var indx = 0;
            foreach (var file in fileList)
                strIndx = Regex.Match(file.Name, @"(?<=\.)\d+(?=\.)", RegexOptions.IgnoreCase).Value;
            if (!int.TryParse(strIndx, out indx))
                indx = fileList.Count - 1;
            var archiveFileName = $"{fileNameSource}{(indx < 0 ? "" : $".{(indx += 1):D2}")}.log";
            archiveFileName = Path.Combine(_logFile.DirectoryName, archiveFileName);
            File.Copy(_logFile.FullName, archiveFileName, true);
            _fullFileName = Path.Combine(_logFile.DirectoryName, $"{_fileNameSource}_{DateTime.Now.ToString(_dateFormatShort).Replace('.', '-')}.log");
            _logFile = new FileInfo(_fullFileName);
            _logFile.Create().Close();
        }
    }
}
