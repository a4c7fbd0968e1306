using static Ascon.CSC.DCTX.AgentSettingsService;
using Ascon.CSC.Grpc;

using Google.Protobuf;

using NLog;

using Proto;

namespace FakeAgent.FAActorSystem.Actors
{
	public class AgentFileUploader : IActor
    {
        #region  Actor message handling

        private readonly ILogger logger;

        const int _bufferlenght = 1024 * 1024;
		byte[] buffer = new byte[_bufferlenght];
		FileStream _fileStream;

		int _bytesread;

		int hostId;
		private Proto.Timers.Scheduler _scheduler;
		CancellationTokenSource _token;

        public AgentFileUploader(LogFactory logFactory)
        {
            logger = logFactory.GetCurrentClassLogger();
        }

		public Task ReceiveAsync(IContext context)
		{
			switch (context.Message)
			{
				case TimeoutStop:
					logger.Warn("Закрыте агентом фалйла с сервера!");
					_fileStream?.Close();
					_fileStream?.Dispose();
					break;
				case DOWNLOAD message:
					PID recipient = PID.FromAddress($"{AgentSettings.MonitorHost}:7182", message.SenderId);
					try
					{
						switch (message.Command)
						{
							case DownLoadCommand.Init:
								hostId = message.HostId;
								if(message.LocalFileName.StartsWith("CommonLog_"))
                                {
									var fileDate = message.LocalFileName.Substring(10);
									logger.Warn($"Запросили новый лог-файла {fileDate}");
                                    var provider = System.Globalization.CultureInfo.InvariantCulture;
                                    if (DateTime.TryParseExact(fileDate, "dd:MM:yy HH:mm", provider, System.Globalization.DateTimeStyles.None, out DateTime datetime))
                                    {
										var fileName = "";
										if(!string.IsNullOrEmpty(message.AgentId))
                                        {
											var fileLogger = Helpers.FASeparateFileLogger.GetFileLogger(message.AgentId);
											if(fileLogger != null)
												fileName = fileLogger.GetLog(datetime);
											logger.Warn($"Получили имя файлового логера. Файл: {fileName}");
										}
										if (!string.IsNullOrEmpty(fileName) && File.Exists(fileName))
										{
											logger.Warn($"Инициируем лог отправляемый в ответку. Target: '{recipient}'");
											_fileStream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
											logger.Warn($"File size: {_fileStream.Length}");
											_bytesread = _fileStream.Read(buffer, 0, _bufferlenght);
											context.Send(recipient, new DOWNLOAD
											{
												Command = DownLoadCommand.Upload,
												Data = ByteString.CopyFrom(buffer, 0, _bytesread),
												HostId = hostId,
												SenderAddr = context.Self.Address,
												SenderId = context.Self.Id
											});
											_scheduler = new Proto.Timers.Scheduler(context);
											_token = _scheduler.SendOnce(TimeSpan.FromMinutes(5), context.Self, new TimeoutStop());
											return Task.CompletedTask;
										}
										else
											throw new Exception($"Не удалось получить лог для передачи");
									}
									else
										throw new Exception($"Не удалось определить дату отправляемого лога - ожидаем другую передачу");
								}
								else if (Path.GetFullPath(message.LocalFileName, AppContext.BaseDirectory) is var localFile && localFile.StartsWith(AppContext.BaseDirectory, StringComparison.Ordinal) && File.Exists(localFile))
								{
									_fileStream = new FileStream(localFile, FileMode.Open, FileAccess.Read);
									_bytesread = _fileStream.Read(buffer, 0, _bufferlenght);
									context.Send(recipient, new DOWNLOAD
									{
										Command = DownLoadCommand.Upload,
										Data = ByteString.CopyFrom(buffer, 0, _bytesread),
										HostId = hostId,
										SenderAddr = context.Self.Address,
										SenderId = context.Self.Id
									});
									_scheduler = new Proto.Timers.Scheduler(context);
									_token = _scheduler.SendOnce(TimeSpan.FromMinutes(5), context.Self, new TimeoutStop());
								}
								else
								{
									context.Send(recipient, new DOWNLOAD
										{
											Error = $"File not found {message.LocalFileName}",
											Command = DownLoadCommand.Upload,
											HostId = hostId,
											SenderAddr = context.Self.Address,
											SenderId = context.Self.Id
										});
								}

								break;
							case DownLoadCommand.UploadStep1:
								_token?.Cancel();
								_token?.Dispose();
								_token = null;
								_bytesread = _fileStream.Read(buffer, 0, _bufferlenght);
								context.Send(recipient, new DOWNLOAD
								{
									Command = DownLoadCommand.Upload,
									Data = ByteString.CopyFrom(buffer, 0, _bytesread),
									HostId = hostId,
									SenderAddr = context.Self.Address,
									SenderId = context.Self.Id
								});
								if (_bytesread == 0)
								{
									_fileStream?.Close();
									_fileStream?.Dispose();
								}
								else
								{
									_token = _scheduler.SendOnce(TimeSpan.FromMinutes(5), context.Self, new TimeoutStop());
								}

								break;
							case DownLoadCommand.Download:
								hostId = message.HostId;
								context.Send(recipient, new DOWNLOAD
								{
									Command = DownLoadCommand.Upload,
									Data = ByteString.CopyFrom(buffer, 0, _bytesread),
									HostId = hostId,
									SenderAddr = context.Self.Address,
									SenderId = context.Self.Id
								});
								break;
						}
					}
					catch (Exception ex)
					{
						_token?.Cancel();
						_token?.Dispose();
						_token = null;
						logger?.Error($"AgentFileUploader: {ex.Message}");
						context.Send(recipient, new DOWNLOAD
							{
								Error = ex.Message,
								Command = DownLoadCommand.Upload,
								SenderAddr = context.Self.Address,
								SenderId = context.Self.Id
							});
						_fileStream?.Close();
						_fileStream?.Dispose();
					}

					break;
			}
			return Task.CompletedTask;
		}

        #endregion

        private class TimeoutStop
        { }
    }
}
