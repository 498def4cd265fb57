using BrateRa.Utils;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace BrateRa
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        private Mutex _mutex;
        private bool _createdNewMutex;
        /// <summary>安装向导使用的互斥量名。</summary>
        private const string AppMutexName = "EvritraVelvitor.SoldeZo";
        /// <summary>控制面板 QuietUninstallString 使用的首参，勿与随意命令行冲突。</summary>
        private const string UninstallFirstArg = "uninstall";
        private int _innoSetupPID = 0;
        private Process _innoProcess;

        /// <summary>
        /// 独立卸载成功结束后由 <see cref="UninstallWindow"/> 设置；退出码为 0 时删除 %LocalAppData%\GaltaVik（日志等）。
        /// </summary>
        public static bool CleanupGaltaVikLocalDataOnSuccessfulUninstallExit { get; set; }

        public static Models.InstallerConfig InstallerConfig { get; private set; }

        private static bool IsUninstallLaunch(string[] args)
        {
            if (args == null || args.Length < 1) return false;
            var first = args[0].Trim();
            if (first.StartsWith("/", StringComparison.Ordinal) || first.StartsWith("-", StringComparison.Ordinal))
                first = first.Substring(1);
            return string.Equals(first, UninstallFirstArg, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 在显示窗口之前先解析启动参数中的 Owner，以决定是否设置进程的 AppUserModelID。
        /// </summary>
        protected override void OnStartup(StartupEventArgs e)
        {
            var isUninstall = IsUninstallLaunch(e.Args);
            // A log path is taken from arguments only for uninstall, so a relocated uninstaller
            // can keep writing to the log chosen at launch.
            var logFromLaunch = isUninstall ? TryGetPrefixedArg(e.Args, "--log-file=") : null;
            Logger.Initialize(null, false, true,
                isUninstall
                    ? Utils.LogKind.Uninstall
                    : Utils.LogKind.Install,
                logFromLaunch);
            LogHelper.Info("应用程序启动");
            ConfigureGlobalExceptionHandling();

            try
            {
                // Install and uninstall use different mutex names, so an uninstall can start while
                // an install wizard holds its mutex, but two copies of the same mode cannot run at
                // once.
                var mutexName = isUninstall ? "EvritraVelvitor.SoldeZo.Uninstall" : AppMutexName;
                // Taking initial ownership here means this instance owns the mutex only when it
                // created it; OnExit releases it only in that case, because releasing a mutex not
                // owned throws.
                _mutex = new Mutex(true, mutexName, out _createdNewMutex);
                if (!_createdNewMutex)
                {
                    HandleDuplicateInstance(e.Args);
                    Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error("互斥量创建失败", ex);
                MessageBox.Show($"应用程序启动失败: {ex.Message}", "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown(1);
                return;
            }

            base.OnStartup(e);
            var hybridOwnerIn = false;
            if (!isUninstall && e.Args != null && e.Args.Length > 0)
            {
                var line = string.Join(" ", e.Args);
                if (!string.IsNullOrWhiteSpace(line))
                {
                    try
                    {
                        // The whole argument list is joined and parsed as JSON before the taskbar
                        // identity is set; a non-zero Owner means the window is hosted by the
                        // outer setup engine, so the process keeps that engine's taskbar identity.
                        // A parse failure only logs and leaves the standalone identity in place.
                        InstallerConfig = JsonParser.ParseJson<Models.InstallerConfig>(line);
                        hybridOwnerIn = InstallerConfig != null && InstallerConfig.Owner != 0L;
                    }
                    catch (Exception ex)
                    {
                        LogHelper.Warning("Early InstallerConfig parse: " + ex.Message);
                    }
                }
            }
            if (!hybridOwnerIn)
            {
                // 独立向导以自身的 AppUserModelID 显示在任务栏
                TaskbarAppIdentity.SetProcessAppUserModelId(
                    isUninstall ? "Evritra.VelvitorClaw.UninstallWizard" : "Evritra.VelvitorClaw.InstallWizard");
            }
            else
            {
                LogHelper.Info("Hybrid install: skip process AUMID (Owner=Inno, single taskbar icon)");
            }

            // 卸载模式
            if (isUninstall)
            {
                LogHelper.Info("启动卸载向导: " + string.Join(" ", e.Args));

                var uninstallWindow = new UninstallWindow(e.Args);
                // When the uninstaller copies itself to TEMP and relaunches, the mutex must be
                // released before this process exits, or the relaunched copy would see a duplicate
                // and quit.
                if (uninstallWindow.TryRelocateToTemp())
                {
                    ReleaseAppMutex();
                    Shutdown(0);
                    return;
                }

                MainWindow = uninstallWindow;
            }
            else
            {
                // 安装模式
                var args = string.Join(" ", e.Args);
                LogHelper.Info($"启动参数: {args}");

                // Parsing runs again only if the early parse left no config, so a config parsed
                // earlier is not replaced; a parse exception here is not caught locally and
                // reaches the global handlers.
                if (InstallerConfig == null && !string.IsNullOrWhiteSpace(args))
                {
                    InstallerConfig = JsonParser.ParseJson<Models.InstallerConfig>(args);
                }

                if (InstallerConfig != null)
                {
                    _innoSetupPID = InstallerConfig.InnoPID;
                    LogHelper.Info($"安装程序PID: {_innoSetupPID}");

                    // A PID of zero or below means there is no outer engine to follow, so the
                    // wizard runs without exit monitoring. If monitoring cannot start, the app is
                    // already shutting down and no window is shown.
                    if (_innoSetupPID > 0 && !StartMonitoringInnoProcess())
                    {
                        return;
                    }
                }

                MainWindow = new MainWindow();
            }

            MainWindow.Show();
        }

        internal static string TryGetPrefixedArg(string[] args, string prefix)
        {
            if (args == null || string.IsNullOrEmpty(prefix)) return null;
            foreach (var a in args)
            {
                if (string.IsNullOrEmpty(a)) continue;
                if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    return a.Substring(prefix.Length).Trim().Trim('"');
            }
            return null;
        }

        /// <summary>卸载器转移到 TEMP 并退出前，尽快释放互斥量</summary>
        private void ReleaseAppMutex()
        {
            try
            {
                if (_createdNewMutex && _mutex != null)
                {
                    _mutex.ReleaseMutex();
                    _createdNewMutex = false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("ReleaseAppMutex: " + ex.Message);
            }
        }

        private static void HandleDuplicateInstance(string[] args)
        {
            var isUninstall = IsUninstallLaunch(args);
            try
            {
                int currentPID = Process.GetCurrentProcess().Id;
                var matching = Process.GetProcessesByName("SoldeZo").Where(p => p.Id != currentPID).ToList();

                if (isUninstall)
                {
                    // Second uninstall: bring up existing uninstall UI if possible.
                    foreach (var other in matching)
                    {
                        try
                        {
                            var otherCmdLine = GetCommandLine(other.Id);
                            // Only processes whose command line contains the uninstall argument
                            // are treated as an existing uninstall wizard; the first one whose
                            // window can be activated ends the search.
                            if (otherCmdLine.IndexOf(UninstallFirstArg, StringComparison.OrdinalIgnoreCase) < 0) continue;
                            if (TryActivateInstallerWindow(other)) break;
                        }
                        catch { }
                    }
                    LogHelper.Warning("Duplicate uninstall instance; exit without install checks");
                    return;
                }

                // Install path: activate an existing install window if there is one
                bool hasOtherInstallWindow = false;
                foreach (var p in matching)
                {
                    var cmdLine = GetCommandLine(p.Id);
                    // The quoted executable path is removed so the remaining arguments can be
                    // tested for a leading uninstall argument, with or without its / or - prefix;
                    // if MainModule cannot be read, the full command line is tested.
                    try { cmdLine = cmdLine.Replace($"\"{p.MainModule.FileName}\"", "").Trim(); } catch { }
                    if (!cmdLine.TrimStart('/', '-').StartsWith(UninstallFirstArg, StringComparison.OrdinalIgnoreCase))
                    {
                        if (TryActivateInstallerWindow(p)) hasOtherInstallWindow = true;
                    }
                }

                // An installed product takes priority over a running wizard when choosing the
                // message, since a repeat install is refused either way.
                if (IsProductAlreadyInstalledOnDisk())
                {
                    MessageBox.Show(
                        "本机已安装联想百应 Claw，无法重复安装。请先在系统设置中卸载后再试。",
                        "提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                else if (matching.Count > 0)
                {
                    MessageBox.Show(
                        hasOtherInstallWindow ? "安装向导已在运行，请勿重复打开。" : "安装向导已在运行，请待其完成后再试。",
                        "提示",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
                LogHelper.Warning("检测到已有实例正在运行，当前实例将退出");
            }
            catch (Exception ex)
            {
                LogHelper.Error("HandleDuplicateInstance: " + ex.Message);
                if (!isUninstall)
                    MessageBox.Show("安装向导已在运行，请勿重复打开。", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private static bool TryActivateInstallerWindow(Process process)
        {
            try
            {
                var hwnd = process.MainWindowHandle;
                // A process with no main window handle falls back to a top-level window found by
                // title; 9 is passed to ShowWindow to restore a minimized window before bringing
                // it forward.
                if (hwnd == IntPtr.Zero) hwnd = WinAPI.FindWindow(null, "SoldeZo");
                if (hwnd == IntPtr.Zero) return false;

                WinAPI.ShowWindow(hwnd, 9);
                WinAPI.SetForegroundWindow(hwnd);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// 安装根目录（注册表 InstallRoot/InstallLocation）下存在 GaltaVikLauncher.exe 时视为已安装。
        /// </summary>
        internal static bool IsProductAlreadyInstalledOnDisk()
        {
            try
            {
                return HasInstalledProductWithLauncher();
            }
            catch { }
            return false;
        }

        private static bool HasInstalledProductWithLauncher()
        {
            var root = ReadInstallRootFromRegistry();
            if (string.IsNullOrWhiteSpace(root)) return false;
            if (!Directory.Exists(root)) return false;
            return File.Exists(Path.Combine(root, "GaltaVikLauncher.exe"));
        }

        /// <summary>从注册表读取安装根目录</summary>
        private static string ReadInstallRootFromRegistry()
        {
            try
            {
                // The per-user key is checked first; a value there wins over any machine key.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Evritra\com.galtavik.app"))
                {
                    if (k != null)
                    {
                        var v = k.GetValue("InstallRoot") as string;
                        if (string.IsNullOrWhiteSpace(v)) v = k.GetValue("InstallLocation") as string;
                        // Trailing separators are stripped so Path.Combine yields a single
                        // separator before the launcher name, e.g. "C:\\App\\" gives
                        // "C:\\App\\GaltaVikLauncher.exe".
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim().TrimEnd('\\', '/');
                    }
                }
            }
            catch { }
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                    using (var k = hk.OpenSubKey(@"Software\Evritra\com.galtavik.app"))
                    {
                        if (k == null) continue;
                        // A machine-hive key counts only when InstallScope is "machine", so a
                        // leftover key from a per-user install is ignored; the 64-bit view is
                        // tried before the 32-bit view.
                        if (!string.Equals((k.GetValue("InstallScope") as string ?? "").Trim(), "machine", StringComparison.OrdinalIgnoreCase))
                            continue;
                        var v = k.GetValue("InstallRoot") as string;
                        if (string.IsNullOrWhiteSpace(v)) v = k.GetValue("InstallLocation") as string;
                        if (!string.IsNullOrWhiteSpace(v)) return v.Trim().TrimEnd('\\', '/');
                    }
                }
                catch { }
            }
            return null;
        }

        public static string GetCommandLine(int pid)
        {
            using (var searcher = new System.Management.ManagementObjectSearcher(
                $"SELECT CommandLine FROM Win32_Process WHERE ProcessId={pid}"))
            using (var results = searcher.Get())
            {
                foreach (var obj in results)
                {
                    // Only the first result is used; an unknown PID or an unreadable command line
                    // gives an empty string, so callers' string checks never see null.
                    using (obj)
                        return obj["CommandLine"]?.ToString() ?? string.Empty;
                }
                return string.Empty;
            }
        }

        private void ShutdownWithError()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Shutdown(1);
                });
            }
        }
        
        /// <summary>
        /// 开始监听Inno Setup进程
        /// </summary>
        private bool StartMonitoringInnoProcess()
        {
            try
            {
                _innoProcess = Process.GetProcessById(_innoSetupPID);
                // EnableRaisingEvents must be set for Exited to fire; if the process has already
                // gone, GetProcessById throws ArgumentException and the wizard closes with code 1.
                _innoProcess.EnableRaisingEvents = true;
                
                _innoProcess.Exited += (sender, e) =>
                {
                    LogHelper.Error($"Inno Setup 进程已退出，PID：{_innoSetupPID}");
                    if (Application.Current == null) return;
                    // Exited is raised on a thread-pool thread, so window state is read and
                    // Shutdown is called through the dispatcher.
                    Application.Current.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (MainWindow is MainWindow mw)
                        { InstallState currentState = mw.CurrentInstallState;
                            if (currentState == InstallState.Progress)
                            {
                                // 进度已满或安装看起来已成功时，跳过残留清理
                                if (mw.Progress >= 100 || mw.LooksLikeInstallSucceeded())
                                {
                                    LogHelper.Info("Inno exited while Progress UI still visible, but install looks successful; skip residue cleanup to preserve ARP hijack");
                                    mw.MarkInstallCompleteFromShellExit();
                                    Shutdown(0);
                                    return;
                                }
                            }
                            // Failure cleanup runs only from Prepare or Progress; the third
                            // argument tells it whether files may already have been written.
                            if (currentState == InstallState.Progress || currentState == InstallState.Prepare) { mw.BeginInstallFailureCleanup("安装程序意外退出，请关闭本窗口后重新运行安装包", "INNO_EXITED", currentState == InstallState.Progress); return; }
                            // Cleanup or failure UI is already showing, so the window is left open
                            // for the user instead of shutting down.
                            if (currentState == InstallState.CleanupProgress || currentState == InstallState.Failed) return;
                        }
                        // Any other state, or a window that is not MainWindow such as the
                        // uninstall window, closes the app with code 0.
                        Shutdown(0);
                    }));
                };
                return true;
            }
            catch (ArgumentException ex)
            {
                LogHelper.Error($"StartMonitoringInnoProcess ArgumentException：{ex.Message}");
                ShutdownWithError();
                return false;
            }
            catch (Exception ex)
            {
                LogHelper.Error($"StartMonitoringInnoProcess Exception：{ex.Message}");
                ShutdownWithError();
                return false;
            }
        }
        
        /// <summary>
        /// 停止Inno Setup进程
        /// </summary>
        private void StopInnoSetupProcess()
        {
            try
            {
                if (_innoProcess != null && !_innoProcess.HasExited)
                {
                    _innoProcess.Kill();
                    _innoProcess.Dispose();
                    _innoProcess = null;
                }
            }
            catch (Exception ex)
            {
                LogHelper.Error($"StopInnoSetupProcess Exception：{ex.Message}");
            }
        }
        
        /// <summary>
        /// 配置全局异常处理
        /// </summary>
        private void ConfigureGlobalExceptionHandling()
        {
            // 处理UI线程未捕获异常
            DispatcherUnhandledException += OnDispatcherUnhandledException;
            
            // 处理后台线程未捕获异常
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            
            // 处理异步未捕获异常
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            
            LogHelper.Info("全局异常处理已配置");
        }
        
        /// <summary>
        /// UI线程未捕获异常处理
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogHelper.Error("UI线程未处理异常", e.Exception);
            
            // 标记异常已处理，防止应用程序崩溃
            e.Handled = true;
            // 退出前等待后台残留清理结束
            TryWaitResidueCleanupBeforeForcedExit();
            // The short pause gives logging a chance to flush before shutdown.
            System.Threading.Thread.Sleep(500);

            Shutdown(1);
        }
        
        /// <summary>
        /// 后台线程未捕获异常处理
        /// </summary>
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var exception = e.ExceptionObject as Exception;
            if (exception != null)
            {
                LogHelper.Fatal("应用程序域未处理异常", exception);
            }
            
            if (e.IsTerminating)
            {
                LogHelper.Fatal("应用程序即将终止", null);
                // The process is ending whatever happens here, so the only step left is to give a
                // running residue cleanup up to 90 seconds to finish.
                TryWaitResidueCleanupBeforeForcedExit();
            }
        }
        
        /// <summary>
        /// 异步操作未捕获异常处理
        /// </summary>
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            LogHelper.Error("Task未观察异常", e.Exception);
            
            // 标记异常已观察，防止应用程序崩溃
            e.SetObserved();
        }

        private void TryWaitResidueCleanupBeforeForcedExit()
        {
            try
            {
                var w = MainWindow as MainWindow;
                if (w == null || !w.IsResidueCleanupInProgress) return;
                w.WaitForResidueCleanupIfNeeded(TimeSpan.FromSeconds(90));
            }
            catch (Exception ex)
            {
                LogHelper.Warning("TryWaitResidueCleanupBeforeForcedExit: " + ex.Message);
            }
        }
        
        /// <summary>
        /// 应用退出清理
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // After a successful standalone uninstall the local data folder, logs included, is
            // deleted, so no exit line is written to a log that is about to be removed.
            var suppressVerboseExitLog = CleanupGaltaVikLocalDataOnSuccessfulUninstallExit && e != null && e.ApplicationExitCode == 0;
            try
            {
                if (!suppressVerboseExitLog)
                {
                    LogHelper.Info($"应用程序退出，退出码: {e.ApplicationExitCode}");
                }
            }
            catch { /* ignore */ }

            // Waiting for cleanup comes before the engine process is killed and the logger is
            // disposed, so cleanup can still log and finish its work.
            TryWaitResidueCleanupBeforeForcedExit();

            try
            {
                StopInnoSetupProcess();
                if (suppressVerboseExitLog)
                {
                    Logger.TryDeleteGaltaVikLocalAppDataRoot();
                }
                else
                {
                    Logger.Instance.Dispose();
                }
            }
            catch { /* ignore */ }

            // _createdNewMutex is cleared once released, so a mutex already freed before a
            // relocation is not released a second time.
            if (_createdNewMutex)
            {
                _mutex?.ReleaseMutex();
            }
            _mutex?.Dispose();
            _createdNewMutex = false;

            base.OnExit(e);
        }
    }


}
