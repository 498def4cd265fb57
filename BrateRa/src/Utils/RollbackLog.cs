using System;
using System.ComponentModel;
using System.IO;
using System.Text;

namespace BrateRa.Utils
{
    /// <summary>
    /// 安装失败清理 / 升级回滚的明细日志：每个进程一个文件，位于主日志目录，
    /// 文件名含 rollback，不参与主日志的数量清理。写入失败只忽略，绝不抛出。
    /// </summary>
    public static class RollbackLog
    {
        private static readonly object _lock = new object();
        private static string _logFilePath;

        public static string GetLogFilePath()
        {
            lock (_lock)
            {
                if (_logFilePath == null)
                {
                    _logFilePath = Path.Combine(
                        Logger.Instance.LogDirectory,
                        "galtavik_install_rollback_" + Logger.FormatLogTimestamp(DateTime.Now) + ".log");
                }
                return _logFilePath;
            }
        }

        public static void BeginSession(string reason, string installPath, string errorCode)
        {
            Write("INFO", "========== 清理开始 ==========");
            Write("INFO", "reason=" + reason + " code=" + errorCode + " installPath=" + installPath);
        }

        public static void EndSession(bool hadFailures, bool installDirIncomplete)
        {
            Write(hadFailures ? "WARNING" : "INFO",
                "hadFailures=" + hadFailures + " installDirIncomplete=" + installDirIncomplete);
            Write("INFO", "========== 清理结束 ==========");
        }

        public static void Info(string message)
        {
            Write("INFO", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception ex)
        {
            if (ex == null)
            {
                Write("ERROR", message);
                return;
            }
            Write("ERROR", message + " — " + ex.GetType().Name + ": " + ex.Message
                           + " errorCode=" + GetErrorCode(ex));
        }

        /// <summary>Win32Exception 取 NativeErrorCode，其他异常取 HResult，null 为 0。</summary>
        public static int GetErrorCode(Exception ex)
        {
            if (ex == null)
                return 0;
            var win32 = ex as Win32Exception;
            return win32 != null ? win32.NativeErrorCode : ex.HResult;
        }

        private static void Write(string level, string message)
        {
            try
            {
                string line = "[" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "][" + level + "] " + message;
                lock (_lock)
                {
                    string path = GetLogFilePath();
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.AppendAllText(path, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // 明细日志写入失败不影响清理
            }
        }
    }
}
