/*
 * Provides one process-wide file logger plus a static LogHelper facade over it. The single
 * instance is created by Instance or Initialize under a static lock that every write also takes.
 * Each entry is formatted and appended to a UTF-8 file named by prefix plus a second-precision
 * timestamp. It is optionally echoed to the console and the Windows Event Log, raised to
 * subscribers on the thread pool, then checked for size rollover. A fresh start prunes old files
 * beyond ten, while continuation mode reopens an existing uninstall log so a process started after
 * CloseForProcessHandoff keeps appending. Once disposed, the instance stays in place but drops
 * every later write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Linq;

namespace BrateRa.Utils
{
    /// <summary>
    /// 日志记录器 - 统一日志管理工具
    /// 支持多级别日志记录、文件滚动、事件日志等功能
    /// </summary>
    public class Logger : IDisposable
    {
        /// <summary>
        /// Guards instance creation and also serializes every Write, ClearCurrentLog, Dispose and
        /// handoff; because it is static, all writes in the process share it.
        /// </summary>
        private static readonly object _lock = new object();
        /// <summary>
        /// Never reset to null. After Dispose or a handoff it still refers to the disposed object,
        /// so Instance returns that object and its writes are silently skipped.
        /// </summary>
        private static Logger _instance;

        private readonly string _logDirectory;
        /// <summary>
        /// Changes when the file rolls over on size or when continuation picks an existing file;
        /// CurrentLogFilePath reports it.
        /// </summary>
        private string _logFileName;
        /// <summary>安装: galtavik_install_*；独立卸载/维护: galtavik_uninstall_*</summary>
        private readonly string _filePrefix;

        /// <summary>时间戳格式：yyyy-MM-dd_HH-mm-ss，精确到秒，天然字典序可排序</summary>
        public const string TimestampFormat = "yyyy-MM-dd_HH-mm-ss";
        /// <summary>
        /// 10 × 1024 × 1024 = 10,485,760 bytes; a write that leaves the file larger than this
        /// starts a new file.
        /// </summary>
        private readonly int _maxLogFileSize = 10 * 1024 * 1024; // 10MB
        /// <summary>
        /// CleanupOldLogs keeps at most this many matching files, counted before the new file is
        /// opened.
        /// </summary>
        private readonly int _maxLogFiles = 10;

        private StreamWriter _logWriter;
        private FileStream _logFileStream;
        private readonly bool _enableConsoleOutput;
        private readonly bool _enableEventLog;

        /// <summary>
        /// 日志消息事件
        /// </summary>
        public event EventHandler<LogMessageEventArgs> LogMessageWritten;

        /// <summary>
        /// 资源日志目录属性（只读）
        /// </summary>
        public string LogDirectory => _logDirectory;

        /// <summary>
        /// 设备上 GaltaVik 本地数据根（迁址交接/卸载清理）：<c>%LOCALAPPDATA%\GaltaVik</c>，与卸载迁机对齐。
        /// </summary>
        public static string GetGaltaVikLocalAppDataRoot() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GaltaVik");

        /// <summary>
        /// 先关闭静态实例，再删除 GaltaVik 整目录（避免 Logs 仍被 Logger 占用导致删除不完整）。
        /// </summary>
        public static void TryDeleteGaltaVikLocalAppDataRoot()
        {
            // Disposing first releases the log file handle so the recursive delete can also remove
            // the Logs folder. Any failure in either step is swallowed, and the directory may
            // remain.
            try { _instance?.Dispose(); } catch { }

            try
            {
                var root = GetGaltaVikLocalAppDataRoot();
                if (Directory.Exists(root))
                    Directory.Delete(root, true);
            }
            catch { }
        }

        /// <summary>
        /// 当前写入的日志文件完整路径。
        /// </summary>
        public string CurrentLogFilePath => _logFileName;

        /// <summary>
        /// 单例实例 - 线程安全
        /// </summary>
        public static Logger Instance
        {
            get
            {
                // Double-checked creation: the outer check skips the lock on the common path, and
                // the inner one stops two threads from building two loggers. The instance built
                // here uses all defaults: install prefix, default directory and event log on.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                        {
                            _instance = new Logger();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// 初始化日志系统
        /// </summary>
        /// <param name="logDirectory">日志目录，null 则使用默认目录</param>
        /// <param name="enableConsole">是否启用控制台输出</param>
        /// <param name="enableEventLog">是否启用事件日志</param>
        public static void Initialize(string logDirectory = null, bool enableConsole = false, bool enableEventLog = true,
            LogKind kind = LogKind.Install, string continueLogFile = null)
        {
            // Only the first creation counts. If Instance or LogHelper already built the logger,
            // these arguments are ignored without notice, so call this before any logging to
            // choose the directory, kind or continuation file.
            if (_instance == null)
            {
                lock (_lock)
                {
                    if (_instance == null)
                    {
                        _instance = new Logger(logDirectory, enableConsole, enableEventLog, kind, continueLogFile);
                    }
                }
            }
        }

        /// <summary>
        /// 安装包迁址到 TEMP 后交接给卸载进程前：关闭当前句柄，保留文件供 <see cref="Initialize"/> 续写。
        /// 调用后 <see cref="Instance"/> 仍指向同一对象，直至交接进程启动。
        /// </summary>
        public static void CloseForProcessHandoff()
        {
            Logger instance;
            // The instance is read under the lock, but the farewell lines are written outside it
            // because Write takes the same lock itself.
            lock (_lock)
            {
                instance = _instance;
            }

            if (instance == null || instance._disposed)
                return;

            // The closing note must be written before _disposed is set, because Write drops
            // everything afterwards.
            try
            {
                instance.Info("关闭日志句柄，移交 TEMP 卸载实例续写同一文件");
                instance.WriteSeparator("迁址交接");
            }
            catch { }

            lock (_lock)
            {
                // Rechecked under the lock in case Dispose or another handoff ran in between. Only
                // _disposed is set and _instance is left as is, so later writes in this process
                // are discarded while the file stays on disk for the next process.
                if (instance._disposed)
                    return;
                instance._disposed = true;
                try
                {
                    instance._logWriter?.Flush();
                    instance._logWriter?.Close();
                    instance._logFileStream?.Close();
                    instance._logWriter?.Dispose();
                    instance._logFileStream?.Dispose();
                    instance._logWriter = null;
                    instance._logFileStream = null;
                }
                catch { }
            }
        }

        /// <summary>
        /// 私有构造函数，防止外部实例化
        /// </summary>
        private Logger(string logDirectory = null, bool enableConsole = false, bool enableEventLog = true,
            LogKind kind = LogKind.Install, string continueLogFile = null)
        {
            // The prefix drives new file names, the CleanupOldLogs pattern and rollover names;
            // only the Uninstall kind gives names that TryResolveContinueLogFile accepts.
            _filePrefix = kind == LogKind.Uninstall ? "galtavik_uninstall" : "galtavik_install";
            _enableConsoleOutput = enableConsole;
            _enableEventLog = enableEventLog;

            // ——— 确定日志文件路径 ———
            bool isContinuation = TryResolveContinueLogFile(continueLogFile, out string resolvedContinue);
            // A valid continuation file fixes both the file and its directory. Otherwise the
            // directory is the given one or the default under LocalApplicationData, and the name
            // is built later.
            if (isContinuation)
            {
                _logFileName = resolvedContinue;
                _logDirectory = Path.GetDirectoryName(resolvedContinue)
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GaltaVik\\BrateRa\\Logs");
            }
            else if (string.IsNullOrEmpty(logDirectory))
            {
                _logDirectory = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GaltaVik\\BrateRa\\Logs");
            }
            else
            {
                _logDirectory = logDirectory;
            }

            // If the directory can't be created, BrateRa_Logs in the temp folder is used instead;
            // a failure there is not caught and leaves the constructor.
            try
            {
                if (!Directory.Exists(_logDirectory))
                    Directory.CreateDirectory(_logDirectory);
            }
            catch
            {
                _logDirectory = Path.Combine(Path.GetTempPath(), "BrateRa_Logs");
                Directory.CreateDirectory(_logDirectory);
                // The continuation path lies in the old directory, so continuing is dropped and a
                // fresh name is built in the fallback directory.
                isContinuation = false; // 目录回退后不再续写旧文件
            }

            if (!isContinuation)
            {
                _logFileName = Path.Combine(
                    _logDirectory,
                    $"{_filePrefix}_{DateTime.Now.ToString(TimestampFormat)}.log");
            }

            // Continuation skips cleanup so the file being continued and its siblings are not
            // pruned mid-run, and it writes a shorter header instead of the full startup block.
            InitializeLogFile(skipCleanup: isContinuation);
            if (isContinuation)
                WriteContinuationInfo();
            else
                WriteStartupInfo();
        }

        /// <summary>
        /// 校验并解析续写日志文件路径；无效时返回 false 并回退为新文件。
        /// </summary>
        private static bool TryResolveContinueLogFile(string continueLogFile, out string resolved)
        {
            resolved = null;
            if (string.IsNullOrWhiteSpace(continueLogFile))
                return false;

            try
            {
                // Whitespace and surrounding double quotes are trimmed, since a path passed on a
                // command line may be quoted. GetFullPath then makes the path absolute against the
                // current directory; failures such as invalid characters fall to the catch and
                // return false.
                var candidate = Path.GetFullPath(continueLogFile.Trim().Trim('"'));
                var fileName = Path.GetFileName(candidate);
                // Only a file whose name contains "galtavik_uninstall" and ends in ".log" is
                // accepted. Anything else starts a fresh log file instead.
                if (string.IsNullOrEmpty(fileName)
                    || fileName.IndexOf("galtavik_uninstall", StringComparison.OrdinalIgnoreCase) < 0
                    || !fileName.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                    return false;

                // A root-only path has no directory and is refused; a missing directory is created
                // so the later append can open the file.
                var dir = Path.GetDirectoryName(candidate);
                if (string.IsNullOrEmpty(dir))
                    return false;
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                resolved = candidate;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 格式化日志文件名时间戳（精确到秒）。
        /// </summary>
        public static string FormatLogTimestamp(DateTime dt) => dt.ToString(TimestampFormat);

        /// <summary>
        /// 初始化日志文件
        /// </summary>
        private void InitializeLogFile(bool skipCleanup = false)
        {
            try
            {
                // Cleanup runs before the stream is opened, so its notes go through the
                // AppendAllText path in WriteToFile while _logWriter is still null.
                if (!skipCleanup)
                    CleanupOldLogs();

                // Append mode reopens an existing file without truncating it, which continuation
                // relies on. ReadWrite sharing lets other handles, such as the one in
                // GetRecentLogs, open the file while this stream holds it.
                _logFileStream = new FileStream(_logFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                _logWriter = new StreamWriter(_logFileStream, Encoding.UTF8) { AutoFlush = true };
            }
            catch (Exception ex)
            {
                // If opening fails, _logWriter stays null and later writes try File.AppendAllText
                // on the same path; the failure itself is noted in a file on the desktop.
                try
                {
                    // 回退：写到桌面日志
                    var fallbackPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                        "BrateRa_Fallback.log");
                    File.AppendAllText(fallbackPath, $"[{DateTime.Now}] 日志文件初始化失败: {ex.Message}\n");
                }
                catch { }
            }
        }

        /// <summary>
        /// 写入启动信息到日志
        /// </summary>
        private void WriteStartupInfo()
        {
            try
            {
                WriteSeparator("应用程序启动");
                Write(LogLevel.Info, $"启动时间: {DateTime.Now}");
                Write(LogLevel.Info, $"应用程序版本: {GetAppVersion()}");
                Write(LogLevel.Info, $"操作系统: {Environment.OSVersion}");
                Write(LogLevel.Info, $"当前用户: {Environment.UserName}");
                Write(LogLevel.Info, $"工作目录: {Environment.CurrentDirectory}");
                Write(LogLevel.Info, $"命令行参数: {string.Join(" ", Environment.GetCommandLineArgs())}");
                Write(LogLevel.Info, $"日志文件: {_logFileName}");
                WriteSeparator();
            }
            catch { }
        }

        /// <summary>
        /// 卸载进程已重定向到 TEMP 副本时：在同一日志文件接题（不新建实例标记）。
        /// </summary>
        private void WriteContinuationInfo()
        {
            try
            {
                WriteSeparator("卸载向导 TEMP 实例续写");
                Write(LogLevel.Info, $"续写时间: {DateTime.Now}");
                Write(LogLevel.Info, $"工作目录: {Environment.CurrentDirectory}");
                Write(LogLevel.Info, $"命令行参数: {string.Join(" ", Environment.GetCommandLineArgs())}");
                Write(LogLevel.Info, $"日志文件: {_logFileName}");
                WriteSeparator();
            }
            catch { }
        }

        /// <summary>
        /// 写入日志 - 完整日志记录方法
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="message">日志消息</param>
        /// <param name="exception">异常信息（可选）</param>
        public void Write(LogLevel level, string message, Exception exception = null)
        {
            // Checked once without the lock as a quick exit and again inside it, since Dispose or
            // a handoff may set the flag while this thread waits.
            if (_disposed) return;

            lock (_lock)
            {
                if (_disposed) return;
                // An exception from formatting, the file, the console, the event log or rollover
                // ends this entry quietly and skips its remaining steps.
                try
                {
                    string logEntry = FormatLogEntry(level, message, exception);

                    // 写入文件
                    WriteToFile(logEntry);

                    // 控制台输出（如果启用）
                    if (_enableConsoleOutput)
                    {
                        WriteToConsole(logEntry);
                    }

                    // 事件日志（如果启用且为错误级别）
                    if (_enableEventLog && (level == LogLevel.Error || level == LogLevel.Fatal))
                    {
                        // Only Error and Fatal reach the Windows Event Log; Debug, Info and
                        // Warning go to the file and console only.
                        WriteToEventLog(level, message, exception);
                    }

                    // 触发事件
                    OnLogMessageWritten(new LogMessageEventArgs(level, message, exception, DateTime.Now));

                    // 检查文件大小并滚动
                    CheckLogFileSize();
                }
                catch
                {
                    // 日志写入失败时忽略
                }
            }
        }

        /// <summary>
        /// 写入调试日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Debug(string message) => Write(LogLevel.Debug, message);

        /// <summary>
        /// 写入信息日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Info(string message) => Write(LogLevel.Info, message);

        /// <summary>
        /// 写入警告日志
        /// </summary>
        /// <param name="message">日志消息</param>
        public void Warning(string message) => Write(LogLevel.Warning, message);

        /// <summary>
        /// 写入错误日志
        /// </summary>
        /// <param name="message">日志消息</param>
        /// <param name="exception">异常信息</param>
        public void Error(string message, Exception exception = null) => Write(LogLevel.Error, message, exception);

        /// <summary>
        /// 写入致命错误日志
        /// </summary>
        /// <param name="message">日志消息</param>
        /// <param name="exception">异常信息</param>
        public void Fatal(string message, Exception exception = null) => Write(LogLevel.Fatal, message, exception);

        #region 便捷方法

        /// <summary>
        /// 写入分隔线
        /// </summary>
        /// <param name="title">分隔线标题</param>
        public void WriteSeparator(string title = null)
        {
            // For example, the title "迁址交接" becomes "========== 迁址交接 ==========", while no title
            // gives forty "=" characters; either is logged at Info.
            string separator = string.IsNullOrEmpty(title) ? new string('=', 40) : $"========== {title} ==========";
            Write(LogLevel.Info, separator);
        }

        /// <summary>
        /// 记录方法调用
        /// </summary>
        /// <param name="methodName">方法名称</param>
        /// <param name="parameters">方法参数</param>
        public void LogMethodCall(string methodName, params object[] parameters)
        {
            // Parameters are joined by their ToString, so ("Copy", "a", 3) logs "a, 3" as the
            // parameters. Null or empty parameters log "无参数", always at Debug level.
            string paramInfo = (parameters != null && parameters.Length > 0) ? string.Join(", ", parameters) : "无参数";
            Write(LogLevel.Debug, $"调用方法: {methodName}，参数: {paramInfo}");
        }

        /// <summary>
        /// 记录操作结果
        /// </summary>
        /// <param name="operation">操作名称</param>
        /// <param name="success">是否成功</param>
        /// <param name="details">详细信息</param>
        public void LogOperationResult(string operation, bool success, string details = null)
        {
            string status = success ? "成功" : "失败";
            string message = $"操作: {operation}，结果: {status}";
            if (!string.IsNullOrEmpty(details))
            {
                message += $"，详情: {details}";
            }

            // Failure is logged at Warning, never Error, so it never reaches the Event Log. For
            // example, ("instance_uninstall_notify", false, "HTTP 404") gives "操作:
            // instance_uninstall_notify，结果: 失败，详情: HTTP 404".
            Write(success ? LogLevel.Info : LogLevel.Warning, message);
        }

        /// <summary>
        /// 格式化日志条目
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="message">日志消息</param>
        /// <param name="exception">异常信息</param>
        /// <returns>格式化的日志字符串</returns>
        private string FormatLogEntry(LogLevel level, string message, Exception exception)
        {
            // Entry layout is "[time][LEVEL] message", with local time as yyyy-MM-dd HH:mm:ss.fff
            // and the level upper-cased, e.g. "[WARNING]". An exception adds indented lines for
            // its type, message and stack trace, and only the inner exception's message.
            var sb = new StringBuilder();

            // 时间戳
            sb.Append($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]");

            // 日志级别
            sb.Append($"[{level.ToString().ToUpper()}]");

            // 消息内容
            sb.Append($" {message}");

            // 异常信息
            if (exception != null)
            {
                sb.AppendLine();
                sb.AppendLine($"  异常类型: {exception.GetType().FullName}");
                sb.AppendLine($"  异常消息: {exception.Message}");
                sb.AppendLine($"  堆栈跟踪: {exception.StackTrace}");
                if (exception.InnerException != null)
                {
                    sb.AppendLine($"  内部异常: {exception.InnerException.Message}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// 写入文件
        /// </summary>
        /// <param name="logEntry">日志条目</param>
        private void WriteToFile(string logEntry)
        {
            // The normal path uses the open writer with AutoFlush, so each entry reaches the file
            // immediately; with no writer, each entry opens, appends to and closes the file.
            if (_logWriter != null)
            {
                _logWriter.WriteLine(logEntry);
            }
            else
            {
                // 备用写入方式
                File.AppendAllText(_logFileName, logEntry + Environment.NewLine, Encoding.UTF8);
            }
        }

        /// <summary>
        /// 写入控制台
        /// </summary>
        /// <param name="logEntry">日志条目</param>
        private void WriteToConsole(string logEntry)
        {
            // 设置控制台颜色
            switch (logEntry ?? string.Empty)
            {
                // Cases are tried in order against the whole entry text, so the first tag found
                // anywhere, message included, decides the color. Debug and Fatal entries get the
                // default color unless their message contains one of these tags.
                case var s when s.Contains("[ERROR]"):
                    Console.ForegroundColor = ConsoleColor.Red;
                    break;
                case var s when s.Contains("[WARNING]"):
                    Console.ForegroundColor = ConsoleColor.Yellow;
                    break;
                case var s when s.Contains("[INFO]"):
                    Console.ForegroundColor = ConsoleColor.Green;
                    break;
                default:
                    Console.ResetColor();
                    break;
            }

            Console.WriteLine(logEntry);
            Console.ResetColor();
        }

        /// <summary>
        /// 写入事件日志
        /// </summary>
        /// <param name="level">日志级别</param>
        /// <param name="message">日志消息</param>
        /// <param name="exception">异常信息</param>
        private void WriteToEventLog(LogLevel level, string message, Exception exception)
        {
            try
            {
                const string eventLogSource = "BrateRa";
                // Unlike the file entry, only the exception message is added here, without its
                // type or stack trace.
                string eventLogMessage = message ?? "";

                if (exception != null)
                {
                    eventLogMessage += $"\n异常: {exception.Message}";
                }

                // 创建事件日志源（如果不存在）
                if (!EventLog.SourceExists(eventLogSource))
                {
                    // Creating a source needs administrative rights on Windows. When that or the
                    // write fails, the entry is missing from the Event Log, but the file copy has
                    // already been written.
                    EventLog.CreateEventSource(eventLogSource, "Application");
                }

                // 写入事件日志
                var eventType = level == LogLevel.Fatal ? EventLogEntryType.Error : EventLogEntryType.Warning;
                // Fatal is recorded as an Error entry and Error as a Warning entry.
                using (EventLog eventLog = new EventLog("Application"))
                {
                    eventLog.Source = eventLogSource;
                    eventLog.WriteEntry(eventLogMessage, eventType);
                }
            }
            catch
            {
                // 事件日志写入失败时忽略
            }
        }
        #endregion

        #region 日志管理

        /// <summary>
        /// 检查并滚动日志文件（大小超限时新建文件）
        /// </summary>
        private void CheckLogFileSize()
        {
            try
            {
                // Checked after every entry; when _logFileStream is null, as in the AppendAllText
                // fallback, no rollover happens.
                if (_logFileStream != null && _logFileStream.Length > _maxLogFileSize)
                {
                    // 关闭当前日志文件并创建新文件
                    _logWriter?.Close();
                    _logFileStream?.Close();

                    // The new name uses the current second; if it equals the current name, Append
                    // mode reopens the same file rather than starting a new one.
                    var newLogFileName = Path.Combine(
                        _logDirectory,
                        $"{_filePrefix}_{DateTime.Now.ToString(TimestampFormat)}.log");
                    // This stream shares only Read, unlike the ReadWrite sharing at startup.
                    // Rolled files are not pruned here but by CleanupOldLogs at the next
                    // non-continuation start.
                    _logFileStream = new FileStream(newLogFileName, FileMode.Append, FileAccess.Write, FileShare.Read);
                    _logWriter = new StreamWriter(_logFileStream, Encoding.UTF8) { AutoFlush = true };
                    _logFileName = newLogFileName;

                    // This nested Write re-enters the lock already held by the outer Write, which
                    // Monitor allows, and becomes the new file's first entry.
                    Write(LogLevel.Info, $"日志文件大小超过限制，已创建新日志文件: {newLogFileName}");
                }
            }
            catch { }
        }

        /// <summary>
        /// 清理旧日志文件（保持最大文件数限制）
        /// </summary>
        private void CleanupOldLogs()
        {
            try
            {
                // Matches only this kind's prefix, skips names containing "rollback" and orders by
                // creation time, oldest first. For example, 13 matching files against the limit of
                // 10 delete the three oldest.
                var logFiles = Directory.GetFiles(_logDirectory, $"{_filePrefix}_*.log")
                    .Select(f => new FileInfo(f))
                    .Where(f => f.Name.IndexOf("rollback", StringComparison.OrdinalIgnoreCase) < 0)
                    .OrderBy(f => f.CreationTime)
                    .ToList();

                if (logFiles.Count > _maxLogFiles)
                {
                    int filesToDelete = logFiles.Count - _maxLogFiles;
                    for (int i = 0; i < filesToDelete; i++)
                    {
                        try
                        {
                            logFiles[i].Delete();
                            // A failed delete skips only that file; this note has no level tag,
                            // unlike formatted entries.
                            WriteToFile($"[{DateTime.Now}] 清理旧日志文件: {logFiles[i].Name}");
                        }
                        catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// 获取应用程序版本
        /// </summary>
        /// <returns>版本号</returns>
        private string GetAppVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                var version = assembly.GetName().Version;
                return version?.ToString() ?? "Unknown";
            }
            catch
            {
                return "Unknown";
            }
        }
        #endregion

        #region 事件触发

        /// <summary>
        /// 触发日志消息事件
        /// </summary>
        /// <param name="e">事件参数</param>
        private void OnLogMessageWritten(LogMessageEventArgs e)
        {
            // The delegate is copied before the null check so a concurrent unsubscribe cannot null
            // it between the check and the call.
            var handler = LogMessageWritten;
            if (handler != null)
            {
                // Handlers run on pool threads, so they don't delay the writer while it holds the
                // lock. They may see entries out of order, and any exception they throw is
                // discarded.
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try
                    {
                        handler(this, e);
                    }
                    catch { }
                });
            }
        }
        #endregion

        #region 工具方法

        /// <summary>
        /// 获取最近的日志记录
        /// </summary>
        /// <param name="maxLines">最大行数</param>
        /// <returns>最近的日志内容</returns>
        public string GetRecentLogs(int maxLines = 100)
        {
            try
            {
                // The file is read with ReadWrite sharing, because the writer keeps it open. An
                // exception is caught and the fixed message is returned instead.
                if (File.Exists(_logFileName))
                {
                    var lines = new List<string>();
                    using (var reader = new StreamReader(new FileStream(_logFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null) lines.Add(line);
                    }
                    // Multi-line exception entries count as several lines. For example, 250 lines
                    // with maxLines 100 give startLine 150 and return the last 100; a missing file
                    // or read error returns the fixed message.
                    int startLine = Math.Max(0, lines.Count - maxLines);
                    return string.Join(Environment.NewLine, lines.Skip(startLine));
                }
            }
            catch { }

            return "无法读取日志文件";
        }

        /// <summary>
        /// 清除当前日志文件
        /// </summary>
        public void ClearCurrentLog()
        {
            lock (_lock)
            {
                try
                {
                    // The file is closed and recreated with FileMode.Create, which truncates it;
                    // the "cleared" note then becomes its first entry through a re-entrant Write.
                    if (_logWriter != null)
                    {
                        _logWriter.Close();
                        _logFileStream.Close();
                    }

                    // 重新创建文件
                    _logFileStream = new FileStream(_logFileName, FileMode.Create, FileAccess.Write, FileShare.Read);
                    _logWriter = new StreamWriter(_logFileStream, Encoding.UTF8) { AutoFlush = true };

                    Write(LogLevel.Info, "日志文件已清空");
                }
                catch { }
            }
        }
        #endregion

        #region IDisposable 实现

        private bool _disposed;

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                // A second Dispose, or one after a handoff, returns here without touching the
                // file.
                if (_disposed) return;

                try
                {
                    try
                    {
                        // The closing lines are written before _disposed is set, because Write
                        // drops every entry once the flag is true.
                        if (_logWriter != null)
                        {
                            Write(LogLevel.Info, $"应用程序关闭于: {DateTime.Now}");
                            WriteSeparator("应用程序关闭");
                        }
                    }
                    catch { }
                    _disposed = true;
                    _logWriter?.Flush();
                    _logWriter?.Close();
                    _logFileStream?.Close();
                    _logWriter?.Dispose();
                    _logFileStream?.Dispose();
                    _logWriter = null;
                    _logFileStream = null;
                }
                catch { }
                // Set again after the catch so the logger counts as disposed even if closing the
                // streams threw.
                _disposed = true;
            }
        }
        #endregion
    }

    /// <summary>
    /// 日志消息事件参数
    /// </summary>
    public class LogMessageEventArgs : EventArgs
    {
        public LogLevel Level { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public DateTime Timestamp { get; }

        public LogMessageEventArgs(LogLevel level, string message, Exception exception, DateTime timestamp)
        {
            Level = level;
            Message = message;
            Exception = exception;
            Timestamp = timestamp;
        }
    }

    /// <summary>
    /// 静态日志助手类 - 便于全局访问和代码兼容性
    /// </summary>
    public static class LogHelper
    {
        private static readonly Logger _logger;

        // 静态构造函数
        static LogHelper()
        {
            // Reading Instance first builds the default logger, so the Initialize call here finds
            // one in place and does nothing. A caller's own Initialize takes effect only if it
            // runs before LogHelper or Logger.Instance is first touched.
            _logger = Logger.Instance;
            Logger.Initialize();
        }

        /// <summary>
        /// 记录调试信息
        /// </summary>
        public static void Debug(string message) => _logger.Debug(message);

        /// <summary>
        /// 记录普通信息
        /// </summary>
        public static void Info(string message) => _logger.Info(message);

        /// <summary>
        /// 记录警告信息
        /// </summary>
        public static void Warning(string message) => _logger.Warning(message);

        /// <summary>
        /// 记录错误信息
        /// </summary>
        public static void Error(string message, Exception exception = null) => _logger.Error(message, exception);

        /// <summary>
        /// 记录致命错误信息
        /// </summary>
        public static void Fatal(string message, Exception exception = null) => _logger.Fatal(message, exception);

        /// <summary>
        /// 记录方法调用
        /// </summary>
        public static void MethodCall(string methodName, params object[] parameters) => _logger.LogMethodCall(methodName, parameters);

        /// <summary>
        /// 记录操作结果
        /// </summary>
        public static void OperationResult(string operation, bool success, string details = null) => _logger.LogOperationResult(operation, success, details);

        /// <summary>
        /// 写入分隔线
        /// </summary>
        public static void WriteSeparator(string title = null) => _logger.WriteSeparator(title);

        /// <summary>
        /// 关键业务步骤（安装/卸载主线编号，便于 grep）。
        /// </summary>
        public static void Step(int index, int total, string stepId, string detail = null)
        {
            // Indices are padded to two digits, so Step(3, 12, "copy", " files ") logs "[STEP
            // 03/12] copy — files"; a blank detail leaves off the dash part.
            var prefix = string.Format("[STEP {0:00}/{1:00}] {2}", index, total, stepId ?? "");
            if (!string.IsNullOrWhiteSpace(detail))
                prefix += " — " + detail.Trim();
            _logger.Info(prefix);
        }

        /// <summary>
        /// 跨进程边界或关键副作用（例如移交 TEMP 卸载器）。
        /// </summary>
        public static void StepInfo(string stepId, string detail = null)
        {
            // Works like Step without numbering; for example, StepInfo("x", "y") logs "[STEP] x —
            // y".
            var line = "[STEP] " + stepId;
            if (!string.IsNullOrWhiteSpace(detail))
                line += " — " + detail.Trim();
            _logger.Info(line);
        }
    }
}
