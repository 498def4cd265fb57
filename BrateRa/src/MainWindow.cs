using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Documents;
using System.Windows.Input;
using System.Diagnostics;
using System.Security.Principal;
using System.IO.Pipes;
using System.Security.AccessControl;
using BrateRa.Controls;
using BrateRa.Utils;
using System.Windows.Navigation;
using BrateRa.DataModel;
using BrateRa.Tracking;

namespace BrateRa
{
    /// <summary>
    /// 安装向导阶段：Welcome → Progress → Complete |
    /// Welcome → Progress(升级回滚) → Failed |
    /// Welcome → Progress(新装清理) → Failed
    /// </summary>
    public partial class MainWindow : BaseWindow
    {
        /// <summary>向导三阶段状态</summary>
        public static readonly DependencyProperty CurrentInstallStateProperty =
            DependencyProperty.Register("CurrentInstallState", typeof(InstallState), typeof(MainWindow),
                new PropertyMetadata(InstallState.Welcome, OnCurrentInstallStateChanged));

        public InstallState CurrentInstallState
        {
            get { return (InstallState)GetValue(CurrentInstallStateProperty); }
            set { SetValue(CurrentInstallStateProperty, value); }
        }

        protected override bool ShouldDeferInitialFocus()
        {
            return CurrentInstallState == InstallState.Welcome
                || CurrentInstallState == InstallState.Complete;
        }

        protected override bool ShouldRandomizeFirstTab()
        {
            return CurrentInstallState == InstallState.Welcome;
        }

        private static void OnCurrentInstallStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MainWindow w = d as MainWindow;
            if (w == null)
                return;

            // Leaving Welcome always collapses the custom panel and restores the 500 height.
            if (w.CurrentInstallState != InstallState.Welcome)
                w.SetCustomInstallExpanded(false);

            w.UpdateSharedHeroCopy();
            w.FocusDefaultWizardControl();

            // The success event fires on every entry to Complete, from the shell, a salvage, or
            // the finalize gate.
            if (w.CurrentInstallState == InstallState.Complete)
                TrackingEventWriter.WriteInstallEvent("", "claw_install_success", "安装完成", "", "", "event", EnumTrackingRemarks.AutoStart, _bAutoStart.ToString());
        }

        
        public static readonly DependencyProperty IsCustomInstallExpandedProperty =
            DependencyProperty.Register("IsCustomInstallExpanded", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false, OnIsCustomInstallExpandedChanged));

        public bool IsCustomInstallExpanded
        {
            get { return (bool)GetValue(IsCustomInstallExpandedProperty); }
            set { SetValue(IsCustomInstallExpandedProperty, value); }
        }

        private static void OnIsCustomInstallExpandedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MainWindow w = d as MainWindow;
            if (w != null)
                w.ApplyCustomInstallExpansion();
        }

        private void ApplyCustomInstallExpansion()
        {
            ApplyWizardHeight(IsCustomInstallExpanded);
        }

        private void ApplyWizardHeight(bool expanded)
        {
            // The expanded height adds 40 units for the custom settings panel. MinHeight follows
            // so the user cannot resize below it.
            double height = expanded ? 540 : 500;
            MinHeight = height;
            Height = height;
        }

        /// <summary>
        /// The order depends on direction. When expanding, the window grows first so the revealed
        /// panel is never clipped. When collapsing, the panel hides first, then the window shrinks.
        /// </summary>
        private void SetCustomInstallExpanded(bool expanded)
        {
            if (expanded)
            {
                ApplyWizardHeight(true);
                IsCustomInstallExpanded = true;
            }
            else
            {
                IsCustomInstallExpanded = false;
                ApplyWizardHeight(false);
            }
        }

        private void OnAutoStartLabelClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (chkAutoStart == null)
                return;
            chkAutoStart.IsChecked = !chkAutoStart.IsChecked.GetValueOrDefault();
            chkAutoStart.Focus();
        }

        private void UpdateSharedHeroCopy()
        {
            if (PART_SharedHeroTitle == null || PART_SharedHeroSubtitle == null)
                return;

            if (CurrentInstallState == InstallState.CleanupProgress)
            {
                PART_SharedHeroTitle.Text = "安装失败";
                PART_SharedHeroSubtitle.Text = "正在清理请稍后";
                PART_SharedHeroSubtitle.Foreground = new System.Windows.Media.SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#666666"));
                return;
            }

            PART_SharedHeroTitle.Text = "你好，我是星禾百应 Claw";
            PART_SharedHeroSubtitle.Text = "24小时为您在线";
            PART_SharedHeroSubtitle.Foreground = (System.Windows.Media.Brush)FindResource("ForegroundBrush");
        }

        /// <summary>
        /// 用户协议与隐私政策是否已勾选同意（来自首屏复选框）。
        /// </summary>
        public bool AgreementAccepted
        {
            get { return (bool)GetValue(AgreementAcceptedProperty); }
            set { SetValue(AgreementAcceptedProperty, value); }
        }

        public static readonly DependencyProperty AgreementAcceptedProperty =
            DependencyProperty.Register("AgreementAccepted", typeof(bool), typeof(MainWindow),
                new PropertyMetadata(false));


        /// <summary>
        /// 安装进度 0–100。
        /// </summary>
        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(int), typeof(MainWindow), new PropertyMetadata(1));



        /// <summary>安装到的产品根目录（客户自选的父目录 + "galtavik" 子目录）。</summary>
        public string SetupPath
        {
            get { return (string)GetValue(SetupPathProperty); }
            set { SetValue(SetupPathProperty, value); }
        }

        public string NeedSpace
        {
            get { return (string)GetValue(NeedSpaceProperty); }
            set { SetValue(NeedSpaceProperty, value); }
        }

        public string FreeSpace
        {
            get { return (string)GetValue(FreeSpaceProperty); }
            set { SetValue(FreeSpaceProperty, value); }
        }

        // Dependency Properties
        public static readonly DependencyProperty SetupPathProperty =
            DependencyProperty.Register("SetupPath", typeof(string), typeof(MainWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty NeedSpaceProperty =
            DependencyProperty.Register("NeedSpace", typeof(string), typeof(MainWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty FreeSpaceProperty =
            DependencyProperty.Register("FreeSpace", typeof(string), typeof(MainWindow), new PropertyMetadata(null));

        #region members
        private IntPtr _ownerHandle = IntPtr.Zero;

        #endregion

        const int WM_USER_INSTALL = 0x0464;
        const int WM_PARENTNOTIFY = 0x0210;
        const int WM_ENABLE = 10;
        /// <summary>
        /// Global pipe name, so a client running in another session, such as an installer under
        /// LocalService, can still connect.
        /// </summary>
        const string PipeName = @"Global\BaiyingInstallerPipe"; //LocalService权限运行安装器没有调用进程的"当前用户会话"权限
        const string CommandFileName = "wpf_commands.ini";
        const string ProgressFileName = "install_progress.ini";

        private string _commandFile; // 命令文件路径
        private string _progressFile; // 进度文件路径
        private string _progressJsonFile; // NSIS/壳进度 JSON
        private DispatcherTimer _progressTimer; // 进度检查定时器

        private int _softEarlyProgressTicks;
        private int _innoSetupPid; // Inno Setup进程ID
        private string _installPath;
        private string _spaceNeeded;
        private bool _isUpgrade;
        private bool _isInstalled;
        private bool _isInstalling;
        private bool _isCleaningUp;
        private Task _cleanupTask;
        private string _pendingFailDescription;
        private string _pendingFailCode;
        private InstallFailureCleanup.ArpDisplaySnapshot _upgradeArpSnapshot;
        private string _lastLoggedInstallPhase;

        private const int InstallStepTotal = 10;
        private const string AlreadyInstalledMessage =
            "本机已安装星禾百应 Claw，无法重复安装。请先在系统设置中卸载后再试。";

        public MainWindow()
        {
            InitializeComponent();

            // 默认折叠自定义安装选项（与 Welcome 状态触发保持一致）
            ApplyCustomInstallExpansion();
            UpdateSharedHeroCopy();

            if (App.InstallerConfig != null)
            {
                _ownerHandle = new IntPtr(App.InstallerConfig.Owner);
                _innoSetupPid = App.InstallerConfig.InnoPID;
                _installPath = App.InstallerConfig.InstallPath;
                _spaceNeeded = App.InstallerConfig.SpaceNeeded.ToString();
                _isUpgrade = App.InstallerConfig.Upgrade;
                // IsInstalled is converted through an integer, so only numeric values map: 0 gives
                // false, anything else true.
                _isInstalled = Convert.ToBoolean(Convert.ToInt32(App.InstallerConfig.IsInstalled));
              
            }
            DataContext = this;

            Loaded += OnMainWindow_Loaded;
            Closed += OnMainWindow_Closed;
            CloseRequested += MainWindow_CloseRequested;
            this.SourceInitialized += OnMainWindow_SourceInitialized;
            
        }

        void GetNamedPipeServer()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    LogHelper.Info("GetNamedPipeServer begin");
                    PipeSecurity ps = new PipeSecurity();
                    // Everyone gets read/write, so a process under a different account than the
                    // wizard can open the pipe.
                    ps.SetAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    var pipe = new NamedPipeServerStream(PipeName,
                       PipeDirection.In,
                      1,
                       PipeTransmissionMode.Message,
                       PipeOptions.Asynchronous, 0, 0, ps);

                    LogHelper.Info("GetNamedPipeServer WaitForConnection begin");
                    // This blocks a pool thread until one client connects. Only one command line
                    // is read, and then the pipe closes; a later client gets no listener.
                    pipe.WaitForConnection();

                    LogHelper.Info("GetNamedPipeServer WaitForConnection end");

                    var reader = new StreamReader(pipe);
                    string cmd = reader.ReadLine();
                    LogHelper.Info("GetNamedPipeServer cmd:" + cmd);
                    if (cmd == "EXIT")
                    {
                        this.Dispatcher.BeginInvoke((Action)(() =>
                        {
                            // EXIT closes the wizard only on the Complete page. During install,
                            // cleanup or failure it is ignored.
                            if (CurrentInstallState == InstallState.Complete)
                                MainWindow_CloseRequested(null, null);
                        }));
                    }

                    pipe.Close();
                    LogHelper.Info("GetNamedPipeServer end");

                }
                catch (Exception ex)
                {
                    LogHelper.Error("GetNamedPipeServer error: " + ex.Message, null);
                }
            });
        }

        private void OnMainWindow_SourceInitialized(object sender, EventArgs e)
        {
            HwndSource hwndSource =
                HwndSource.FromHwnd(new WindowInteropHelper(this).EnsureHandle());
            hwndSource.AddHook(WindowProc);
        }


        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                // Enable and parent-notify messages from the owner are swallowed, so disabling the
                // owner window does not also disable or disturb the wizard.
                case WM_ENABLE:
                case WM_PARENTNOTIFY:
                    handled = true;
                    break;
                case WM_USER_INSTALL:
                    {
                        handled = true;

                        // The host posts progress as a raw percent in wParam. It goes through the
                        // same path as the JSON readings, with no phase.
                        int progress = wParam.ToInt32();
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            ApplyProgress(progress, null, null);
                        }));
                    }
                    break;
                default:
                    break;
            }

            return IntPtr.Zero;
        }

        private void ApplyProgress(int progress, string phase, string message = null)
        {
            // While cleanup runs, Progress is reused for the cleanup bar, so install readings that
            // arrive late must not overwrite it or reopen the flow.
            if (_isCleaningUp)
                return;

            if (string.Equals(phase, "failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "error", StringComparison.OrdinalIgnoreCase))
            {
                // A "failed" or "error" phase can still arrive after the product has actually
                // finished. If the shell already wrote shell_done, or the disk shows a finalized
                // install, the wizard shows success instead of starting cleanup.
                if (TrySalvageFalseInstallFailure(phase, message))
                    return;

                string code = InstallFailureCleanup.MapErrorCode(phase, message);
                string description = InstallFailureCleanup.MapErrorDescription(
                    code,
                    string.IsNullOrWhiteSpace(message) ? "安装未完成，请查看日志" : message.Trim());

                LogHelper.StepInfo(
                    "install_failed",
                    "phase=" + phase + " code=" + code + " message=" + message);
                LogHelper.Error(
                    "Install progress reported failure: phase=" + phase + " code=" + code + " message=" + message,
                    null);

                BeginInstallFailureCleanup(description, code, true);
                return;
            }

            if (progress < 0)
                return;

            // Only the shell's own "shell_done" phase may carry the bar to 100; every other source
            // is capped at 99, so a raw 100 from the window message or the ini file never looks
            // like completion on its own.
            bool shellDone = string.Equals(phase, "shell_done", StringComparison.OrdinalIgnoreCase);
            if (!shellDone && progress >= 100)
                progress = 99;

            // Progress only moves forward here. A late or out-of-order reading with a lower
            // percent is dropped, so the bar never jumps back while several sources report.
            if (progress > Progress)
                Progress = progress;

            if (!string.IsNullOrEmpty(phase) && !string.Equals(phase, _lastLoggedInstallPhase, StringComparison.OrdinalIgnoreCase))
            {
                _lastLoggedInstallPhase = phase;
                LogInstallPhaseStep(phase, progress, message);
            }

            if (!string.IsNullOrEmpty(phase))
            {
                if (phase == "prepare" || phase == "prepare_engine")
                    PART_ProgressBarText.Text = "正在准备安装组件...";
                else if (phase == "pre_extract" || phase == "init")
                    PART_ProgressBarText.Text = "正在解压组件...";
                else if (phase == "unpack_openclaw")
                    PART_ProgressBarText.Text = "正在配置组件...";
                else if (phase == "register_cli")
                    PART_ProgressBarText.Text = "正在注册命令行...";
                else if (phase == "write_registry")
                    PART_ProgressBarText.Text = "正在写入注册表...";
                else if (phase == "configure_startup")
                    PART_ProgressBarText.Text = "正在完成安装配置...";
                else if (phase == "shell_finalize")
                    PART_ProgressBarText.Text = "正在完成安装配置...";
                else if (phase == "shell_done")
                    PART_ProgressBarText.Text = "安装完成";
                else if (phase == "done")
                    PART_ProgressBarText.Text = "正在完成安装配置...";
            }
            else if (Progress >= 98)
            {
                PART_ProgressBarText.Text = "正在完成安装配置...";
            }

            if (shellDone)
            {
                ApplyShellDoneSuccess("progress_json_shell_done");
                return;
            }

            if (string.Equals(phase, "done", StringComparison.OrdinalIgnoreCase)
                || string.Equals(phase, "shell_finalize", StringComparison.OrdinalIgnoreCase))
            {
                // done and shell_finalize hold the bar at 99 and never show "complete"; only
                // shell_done finishes.
                if (Progress < 99)
                    Progress = 99;
                if (string.IsNullOrEmpty(PART_ProgressBarText.Text)
                    || PART_ProgressBarText.Text == "安装完成")
                {
                    PART_ProgressBarText.Text = "正在完成安装配置...";
                }
            }
        }

        private void LogInstallPhaseStep(string phase, int progress, string message)
        {
            string detail = "percent=" + progress;
            if (!string.IsNullOrWhiteSpace(message))
                detail += " message=" + message.Trim();

            // Steps here match the numbering of the send and start steps. register_cli and
            // write_registry both log as step 6.
            switch ((phase ?? string.Empty).ToLowerInvariant())
            {
                case "prepare":
                case "prepare_engine":
                    LogHelper.Step(3, InstallStepTotal, "prepare_engine", detail);
                    break;
                case "init":
                case "pre_extract":
                    LogHelper.Step(4, InstallStepTotal, "extract_product", detail);
                    break;
                case "unpack_openclaw":
                    LogHelper.Step(5, InstallStepTotal, "configure_openclaw", detail);
                    break;
                case "register_cli":
                    LogHelper.Step(6, InstallStepTotal, "register_cli", detail);
                    break;
                case "write_registry":
                    LogHelper.Step(6, InstallStepTotal, "write_registry", detail);
                    break;
                case "configure_startup":
                    LogHelper.Step(7, InstallStepTotal, "configure_startup", detail);
                    break;
                case "done":
                    LogHelper.Step(8, InstallStepTotal, "nsis_done", detail + " (等待壳收尾/ARP劫持)");
                    break;
                case "shell_finalize":
                    LogHelper.Step(9, InstallStepTotal, "shell_finalize", detail + " (写自启/ARP劫持)");
                    break;
                case "shell_done":
                    LogHelper.Step(10, InstallStepTotal, "shell_done", detail);
                    break;
                default:
                    // Unknown phases are still logged once per change, under their own name.
                    LogHelper.StepInfo("install_phase_" + phase, detail);
                    break;
            }
        }

        /// <summary>安装向导是否应视为成功（独立于 failed 事件，供兜底策略参考）。</summary>
        public bool LooksLikeInstallSucceeded()
        {
            // Any one signal is enough. The UI bar, the wizard state, the shell's JSON, then the
            // disk contents are checked in that order.
            if (Progress >= 100)
                return true;
            if (CurrentInstallState == InstallState.Complete)
                return true;
            if (InstallFailureCleanup.InstallProgressIndicatesShellDone())
                return true;

            string path = !string.IsNullOrEmpty(SetupPath) ? SetupPath : _installPath;
            if (string.IsNullOrEmpty(path))
                path = GetDefaultInstallPath();
            return InstallFailureCleanup.LooksLikeSuccessfulProduct(path);
        }

        private bool TrySalvageFalseInstallFailure(string phase, string message)
        {
            // No salvage once the outcome is settled or cleanup has begun. Otherwise a late
            // failure could flip a Failed or Cleanup page back to Complete.
            if (_isCleaningUp || CurrentInstallState == InstallState.Complete || CurrentInstallState == InstallState.Failed)
                return false;

            if (InstallFailureCleanup.InstallProgressIndicatesShellDone())
            {
                LogHelper.Info("Salvage false failure: progress JSON is shell_done after phase="
                    + phase + " message=" + message);
                ApplyShellDoneSuccess("salvage_shell_done");
                return true;
            }

            string path = !string.IsNullOrEmpty(SetupPath) ? SetupPath : _installPath;
            if (string.IsNullOrEmpty(path))
                path = GetDefaultInstallPath();

            // Progress at 90 or above, or a last logged phase from the late steps, means the
            // failure came during teardown. Only then is the dual-disk check trusted to turn the
            // failure into success.
            bool looksLikeTeardownParadox =
                Progress >= 90
                || string.Equals(_lastLoggedInstallPhase, "done", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_lastLoggedInstallPhase, "shell_finalize", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_lastLoggedInstallPhase, "configure_startup", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_lastLoggedInstallPhase, "retarget_shortcuts", StringComparison.OrdinalIgnoreCase)
                || string.Equals(_lastLoggedInstallPhase, "write_registry", StringComparison.OrdinalIgnoreCase);

            if (looksLikeTeardownParadox
                && InstallFailureCleanup.HasDualDiskFinalizeSignals(path))
            {
                LogHelper.Info("Salvage false failure: dual disk finalize after phase="
                    + phase + " message=" + message
                    + " lastPhase=" + _lastLoggedInstallPhase
                    + " uiProgress=" + Progress
                    + " root=" + path);
                ApplyShellDoneSuccess("salvage_dual_disk");
                return true;
            }

            return false;
        }

        private void ApplyShellDoneSuccess(string reason)
        {
            Progress = 100;
            CurrentInstallState = InstallState.Complete;
            IsCloseVisible = true;
            if (PART_ProgressBarText != null)
                PART_ProgressBarText.Text = "安装完成";
            _isInstalling = false;
            StopProgressTimer();
            LogHelper.Step(10, InstallStepTotal, "shell_done", "reason=" + reason);
            LogHelper.Step(10, InstallStepTotal, "install_complete", "path=" + SetupPath);
            LogHelper.WriteSeparator("安装完成");
        }

        public bool IsResidueCleanupInProgress { get { return _isCleaningUp; } }

        /// <summary>
        /// 阻塞等待安装失败后台清理完成（壳进程即将 Exit 前调用）。
        /// </summary>
        public void WaitForResidueCleanupIfNeeded(TimeSpan timeout)
        {
            // The field is copied to a local first, because the task reference could change while
            // we wait. A null or finished task returns at once.
            Task task = _cleanupTask;
            if (task == null || task.IsCompleted)
                return;
            try
            {
                LogHelper.Info("Waiting for residue cleanup before exit (timeout=" + (int)timeout.TotalSeconds + "s)");
                // The wait is bounded. If cleanup outlives the timeout, exit goes ahead and the
                // cleanup is left unfinished. Exceptions from the task are only logged.
                task.Wait(timeout);
            }
            catch (Exception ex)
            {
                LogHelper.Warning("WaitForResidueCleanupIfNeeded: " + ex.Message);
            }
        }

        /// <summary>壳跑完 post-install + 写 Finalized + 任务栏脱离后调用，消除「日志成功但 UI 误报失败」。</summary>
        public void MarkInstallCompleteFromShellExit()
        {
            Progress = 100;
            CurrentInstallState = InstallState.Complete;
            IsCloseVisible = true;
            if (PART_ProgressBarText != null)
                PART_ProgressBarText.Text = "安装完成";
            _isInstalling = false;
            StopProgressTimer();
        }

        /// <summary>
        /// 安装失败处理。
        /// 升级：进入回滚；新装：若已完成收尾则视为成功，否则清理残留。
        /// </summary>
        public void BeginInstallFailureCleanup(string description, string code, bool requireResidueCleanup)
        {
            // Re-entry guard: a second failure report during cleanup, or after the Failed page, is
            // ignored so cleanup runs at most once.
            if (CurrentInstallState == InstallState.Failed || _isCleaningUp)
                return;

            StopProgressTimer();
            _isInstalling = false;

            if (!requireResidueCleanup)
            {
                LogHelper.Info("Skip install residue cleanup (require=false) code=" + code);
                ShowInstallFailed(description, code);
                return;
            }

            string path = !string.IsNullOrEmpty(SetupPath) ? SetupPath : _installPath;
            if (string.IsNullOrEmpty(path))
                path = GetDefaultInstallPath();

            // Upgrades always go to a scoped rollback, using the ARP snapshot taken when install
            // started, and never to a fresh-install residue sweep.
            if (_isUpgrade)
            {
                StartCleanupProgressUi(description, code, true, path);
                return;
            }

            // On a fresh install, if the disk already looks finalized, residue cleanup would
            // delete a working product. The failure is reported as success instead.
            if (InstallFailureCleanup.LooksLikeFinalizedInstall(path))
            {
                LogHelper.Info(
                    "Skip install residue cleanup + salvage UI success: install looks finalized at "
                    + path + " (was code=" + code + ")");
                ApplyShellDoneSuccess("cleanup_gate_finalized");
                return;
            }

            StartCleanupProgressUi(description, code, false, path);
        }

        private void StartCleanupProgressUi(string description, string code, bool upgrade, string installPath)
        {
            // The pending description and code are kept in fields because the finishing dispatcher
            // callback reads them after the background task ends.
            _isCleaningUp = true;
            _pendingFailDescription = description;
            _pendingFailCode = code;

            IsCloseVisible = false;
            Progress = 0;
            CurrentInstallState = InstallState.CleanupProgress;
            if (PART_CleanupStatusText != null)
                PART_CleanupStatusText.Text = upgrade ? "正在回滚升级…" : "正在清理…";

            LogHelper.WriteSeparator(upgrade ? "升级失败回滚" : "安装失败清理");
            LogHelper.StepInfo(upgrade ? "upgrade_rollback_begin" : "fresh_cleanup_begin",
                "code=" + code + " path=" + installPath
                + " detailLog=" + RollbackLog.GetLogFilePath());
            LogHelper.Error(
                (upgrade ? "Upgrade failed — scoped rollback. " : "Install failed — residue cleanup. ")
                + "code=" + code + " description=" + description
                + "; detail log=" + RollbackLog.GetLogFilePath(), null);

            _cleanupTask = Task.Factory.StartNew(() =>
            {
                InstallFailureCleanup.CleanupContext cleanupContext = null;
                try
                {
                    Action<InstallFailureCleanup.CleanupStep, int, int> onStep =
                        (step, index, total) =>
                        {
                            LogHelper.Step(index + 1, total, step.Name, step.StatusText);
                            // Cleanup percent is (index+1)/total. For example, step index 2 of 5
                            // gives 60. It is clamped to 100 in case index reaches total.
                            int percent = (int)((index + 1) * 100.0 / total);
                            if (percent > 100)
                                percent = 100;
                            Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (PART_CleanupStatusText != null)
                                    PART_CleanupStatusText.Text = step.StatusText;
                                Progress = percent;
                            }));
                            // The pause after each step slows cleanup so every status line stays
                            // visible for a moment. Five steps add about 1.4 s.
                            Thread.Sleep(280);
                        };

                    cleanupContext = upgrade
                        ? InstallFailureCleanup.RunUpgradeCleanup(
                            installPath, description, code, onStep, _upgradeArpSnapshot)
                        : InstallFailureCleanup.RunCleanup(
                            installPath, description, code, onStep);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Residue cleanup unexpected error (see rollback log)", ex);
                    RollbackLog.Error("cleanup unexpected", ex);
                }

                // This runs even when cleanup threw, with a null context, so the Failed page is
                // always shown. The hint is added to whatever the context reports.
                string failDescription = InstallFailureCleanup.AppendManualCleanupHint(
                    _pendingFailDescription, cleanupContext);

                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Progress = 100;
                    if (PART_CleanupStatusText != null)
                        PART_CleanupStatusText.Text = upgrade ? "回滚完成" : "清理完成";
                    // The flag is cleared on the UI thread just before the Failed page, so
                    // ApplyProgress stays muted until the page has switched.
                    _isCleaningUp = false;
                    ShowInstallFailed(failDescription, _pendingFailCode);
                }));
            });
        }

        public void ShowInstallFailed(string description, string code)
        {
            if (CurrentInstallState == InstallState.Failed)
                return;

            StopProgressTimer();
            _isInstalling = false;
            _isCleaningUp = false;

            IsCloseVisible = true;
            CurrentInstallState = InstallState.Failed;

            string display = InstallFailureCleanup.MapErrorDescription(code, description);
            if (PART_FailDescription != null)
                PART_FailDescription.Text = "错误描述：" + (display ?? "安装未完成，请查看日志");
            if (PART_FailCode != null)
                PART_FailCode.Text = "错误代码：" + (code ?? "UNKNOWN_ERROR");

            LogHelper.Error("Install failed page: " + code + " — " + display, null);
            TrackingEventWriter.WriteInstallEvent("", "claw_install_fail", "安装失败", "", "", "event", EnumTrackingRemarks.InstallFailedReason, display ?? code);
        }

        private bool IsAlreadyInstalledProduct()
        {
            if (_isUpgrade)
                return false;
            return App.IsProductAlreadyInstalledOnDisk();
        }

        private void ShowAlreadyInstalledFailed()
        {
            ShowInstallFailed(AlreadyInstalledMessage, "ALREADY_INSTALLED");
        }

        // ==================== UI 相关 ====================
        private void CenterOnScreen()
        {
            // 获取DPI缩放因子（避免高DPI下偏移）
            var source = PresentationSource.FromVisual(this);
            double dpiScale = 1.0;
            if (source != null)
            {
                // M11 is the horizontal device scale. For example, at 150% a 1920-pixel working
                // area is treated as 1280 units wide.
                dpiScale = source.CompositionTarget.TransformToDevice.M11;
            }

            // 获取主屏工作区（排除任务栏）
            var workingArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            double screenWidth = workingArea.Width / dpiScale;
            double screenHeight = workingArea.Height / dpiScale;

            // 窗口显示在屏幕正中央
            Left = (screenWidth - this.ActualWidth) / 2 + (workingArea.Left / dpiScale);
            Top = (screenHeight - this.ActualHeight) / 2 + (workingArea.Top / dpiScale);

            LogHelper.Info($"窗口位置: Left={Left}, Top={Top}, DPI Scale={dpiScale}");
        }


        private static string GetDefaultInstallPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                "Evritra", "galtavik");
        }

        /// <summary>GUI 子进程 CreateProcess 可能把 "C:\Program Files (x86)" 在空格处截断为 "C:\Program"。</summary>
        private static bool IsLikelyTruncatedProgramFilesPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            string t = path.Trim().TrimEnd('\\', '/');
            if (t.Length == 2 && t[1] == ':')
                return false;

            // This is the literal truncation of "C:\Program Files (x86)" at its first space,
            // caught even when the special folders resolve elsewhere.
            if (string.Equals(t, @"C:\Program", StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (string pf in new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)
            })
            {
                // Any strict prefix of a Program Files folder counts as truncated. For example,
                // "C:\Program Fil" for "C:\Program Files" returns true, while a bare drive was
                // already excluded above.
                if (!string.IsNullOrEmpty(pf)
                    && t.Length < pf.Length
                    && pf.StartsWith(t, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(pf, t, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private static string EnsureAbsoluteDrivePath(string path)
        {
            // Turns a drive-relative path such as "D:foo" into "D:\foo". Without this, Path would
            // resolve it against that drive's current folder.
            if (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':'
                && path[2] != '\\' && path[2] != '/')
            {
                return path.Substring(0, 2) + Path.DirectorySeparatorChar + path.Substring(2);
            }

            return path;
        }

        /// <summary>用户在「选择目录」里常只选父目录，产品根应为 `父目录\galtavik\`。</summary>
        private static string EnsureGaltaVikInstallRoot(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return path;

            string t = path.Trim().TrimEnd('\\', '/');
            t = EnsureAbsoluteDrivePath(t);

            // A truncated path is replaced by the default, not by the user's choice, since the
            // real parent cannot be recovered.
            if (IsLikelyTruncatedProgramFilesPath(t))
                return GetDefaultInstallPath();

            // The name is matched without regard to case. A path already ending in galtavik is
            // kept, so applying this twice never gives "galtavik\galtavik".
            if (string.Equals(Path.GetFileName(t), "galtavik", StringComparison.OrdinalIgnoreCase))
                return t;

            return t + Path.DirectorySeparatorChar + "galtavik";
        }

        /// <summary>与壳 GetProgressJsonPath 一致。</summary>
        private static string GetDefaultProgressJsonPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "galtavik", "install-progress.json");
        }

        private void OnMainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            GetNamedPipeServer();
            CenterOnScreen();

            if (_ownerHandle != IntPtr.Zero)
            {
                SetOwnerWindow(_ownerHandle);
            }

            // A passed path is normalized to the galtavik root below. With no path, the default is
            // used.
            SetupPath = _installPath;

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            _commandFile = System.IO.Path.Combine(appDir, CommandFileName);
            _progressFile = System.IO.Path.Combine(appDir, ProgressFileName);
            _progressJsonFile = GetDefaultProgressJsonPath();

            if (string.IsNullOrEmpty(SetupPath))
                SetupPath = GetDefaultInstallPath();
            else
                SetupPath = EnsureGaltaVikInstallRoot(SetupPath);

            TrackingEventWriter.WriteInstallEvent("", "", "安装向导曝光", "claw_install_popup_exposure", "claw_install_popup", "page");

            CheckDiskSpace(SetupPath);

            // A command file left from an earlier run is removed before the user acts, so the
            // shell cannot pick up an old Path or LaunchNow.
            if (System.IO.File.Exists(_commandFile))
                System.IO.File.Delete(_commandFile);

            // 重复安装禁止：不允许覆盖安装（升级插件除外）
            if (IsAlreadyInstalledProduct())
            {
                ShowAlreadyInstalledFailed();
                LogHelper.Info("Already installed — show fail page");
                return;
            }

            // 全量安装在同意协议后由「立即安装」按钮启动（用户可先折叠自定义选项）。

            // 升级插件依旧静默执行。
            if (_isUpgrade)
            {
                AgreementAccepted = true;
                BtnNowInstall_Click(null, null);
            }

            LogHelper.Info($"Left：{Left}  Top:{Top} Width:{Width}  Height:{Height}");
        }

        private void OnMainWindow_Closed(object sender, EventArgs e)
        {
        }

        private void SetOwnerWindow(IntPtr ownerHandle)
        {
            try
            {
                var helper = new WindowInteropHelper(this);
                helper.Owner = ownerHandle;

                // The owner is disabled so it acts modal to this window. It is enabled again only
                // in the Closed handler, so an early exit that skips Closed leaves it disabled.
                WinAPI.EnableWindow(ownerHandle, false);
                this.ShowInTaskbar = false;

                Closed += (s, e) =>
                {
                    if (ownerHandle != IntPtr.Zero)
                    {
                        WinAPI.EnableWindow(ownerHandle, true);
                    }
                };

                LogHelper.Info($"SetOwnerWindow ok, hwnd={ownerHandle}, ShowInTaskbar=false");
            }
            catch (Exception ex)
            {
                LogHelper.Error("SetOwnerWindow Exception：" + ex.Message, null);
            }
        }

        private void StartProgressTimer()
        {
            StopProgressTimer();

            _progressTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };
            _progressTimer.Tick += (s, e) => CheckInstallationProgress();
            _progressTimer.Start();
        }

        private void StopProgressTimer()
        {
            if (_progressTimer == null)
                return;

            _progressTimer.Stop();
            _progressTimer = null;
        }

        private void CheckInstallationProgress()
        {
            try
            {
                // Soft early progress: while nothing real has arrived, the bar creeps up by one
                // every 12 ticks of 100 ms, about 1.2 s per step, and stops at 4. Any real reading
                // of 5 or more takes over.
                if (_isInstalling && CurrentInstallState == InstallState.Progress && Progress < 5)
                {
                    _softEarlyProgressTicks++;
                    if (_softEarlyProgressTicks % 12 == 0 && Progress < 4)
                        Progress++;
                }

                string jsonText;
                if (ProgressJsonFile.TryReadText(_progressJsonFile, out jsonText)
                    && !string.IsNullOrEmpty(jsonText))
                {
                    int percent = -1;
                    string phase = null;
                    string message = null;
                    Match pm = Regex.Match(jsonText, "\"percent\"\\s*:\\s*(\\d+)");
                    if (pm.Success)
                        int.TryParse(pm.Groups[1].Value, out percent);

                    // The phase value is matched up to the next quote or comma, so a phase written
                    // without a closing quote still parses. Any trailing comma is trimmed.
                    Match phm = Regex.Match(jsonText, "\"phase\"\\s*:\\s*\"([^\",]+)");
                    if (phm.Success)
                        phase = phm.Groups[1].Value.TrimEnd(',');

                    Match mm = Regex.Match(jsonText, "\"message\"\\s*:\\s*\"([^\"]*)\"");
                    if (mm.Success)
                        message = mm.Groups[1].Value;

                    ApplyProgress(percent, phase, message);
                    return;
                }

                // Once the JSON file exists, even if it was unreadable this tick, the legacy ini
                // is ignored so the two sources never interleave. The next tick retries the JSON.
                if (File.Exists(_progressJsonFile))
                    return;

                if (!File.Exists(_progressFile))
                    return;

                // Legacy format: the last "Value=" line wins. If no line parses, 0 is applied,
                // which the forward-only rule in ApplyProgress ignores.
                string[] lines = File.ReadAllLines(_progressFile);
                int value = 0;
                foreach (string line in lines)
                {
                    if (line.StartsWith("Value="))
                        int.TryParse(line.Substring(6), out value);
                }

                ApplyProgress(value, null, null);
            }
            catch (Exception ex)
            {
                LogHelper.Error("CheckInstallationProgress error:" + ex.Message, null);
            }
        }

        private void ShutdownApp()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Application.Current.Shutdown();
                });
            }
        }

        /// <summary>写入安装命令文件，供壳读取安装路径与自启选项（1=开,0=关）。</summary>
        private void SendInstallCommand()
        {
            try
            {
                string autoStartValue = (chkAutoStart != null && chkAutoStart.IsChecked == true) ? "1" : "0";

                // The Path value is quoted so spaces reach the shell whole. AutoStart is 1 or 0.
                string[] lines = new string[] {
                    "[Install]",
                    "Path=\"" + SetupPath + "\"",
                    "AutoStart=" + autoStartValue
                };

                // UTF-8 with BOM, so the shell's ini reader keeps non-ASCII folder names intact.
                // The launch command uses the same encoding.
                var utf8Bom = new UTF8Encoding(true);
                File.WriteAllLines(_commandFile, lines, utf8Bom);
                LogHelper.StepInfo(
                    "wpf_commands_written",
                    "Path=" + SetupPath + " AutoStart=" + autoStartValue + " file=" + _commandFile);
            }
            catch (Exception ex)
            {
                LogHelper.Error("SendInstallCommand Exception：" + ex.Message, null);
            }
        }

        private void MainWindow_CloseRequested(object sender, EventArgs e)
        {
            // Close is ignored during install and cleanup, matching OnClosing, so the shell and
            // rollback are never left half done.
            if (CurrentInstallState == InstallState.Progress)
                return;
            if (CurrentInstallState == InstallState.CleanupProgress)
                return;

            if (CurrentInstallState == InstallState.Welcome)
            {
                if (!string.IsNullOrEmpty(_commandFile) && System.IO.File.Exists(_commandFile))
                    System.IO.File.Delete(_commandFile);

                TrackingEventWriter.WriteInstallEvent("", "claw_install_cancel", "安装取消", "", "", "event");
                ShutdownApp();
                return;
            }

            if (CurrentInstallState == InstallState.Complete)
            {
                // Closing from the Complete page tells the shell LaunchNow=False before shutting
                // down.
                SendLaunchExperienceCommand(0);
                ShutdownApp();
                return;
            }

            if (CurrentInstallState == InstallState.Failed)
            {
                ShutdownApp();
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (CurrentInstallState == InstallState.Progress)
            {
                e.Cancel = true;
                return;
            }

            if (CurrentInstallState == InstallState.CleanupProgress)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        private static bool _bAutoStart = true;

        private bool ShowMessageBox(string message, string okContent = "确定")
        {
            ByMessageBox window = new ByMessageBox();
            window.ShowMessageBox(message, okContent);
            // Blocks until the dialog closes. The result is the dialog's DialogResult.
            return window.ShowDialog().Value;
        }

        // ==================== 按钮事件 ====================
        private void BtnCustomInstall_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling || _isInstalled)
                return;

            SetCustomInstallExpanded(!IsCustomInstallExpanded);
        }

        private void OnAgreementRequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                string url = e.Uri != null ? e.Uri.AbsoluteUri : null;
                if (url == null)
                {
                    Hyperlink link = sender as Hyperlink;
                    if (link != null && link.NavigateUri != null)
                        url = link.NavigateUri.AbsoluteUri;
                }

                if (string.IsNullOrWhiteSpace(url))
                {
                    LogHelper.Error("OnAgreementRequestNavigate: missing NavigateUri", null);
                    ShowMessageBox("暂时无法打开协议页面，请稍后重试。", "确定");
                    e.Handled = true;
                    return;
                }

                // The URL is opened through the shell in the default browser. Any failure shows
                // the same retry message.
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                LogHelper.Info("Opened agreement URL: " + url);
                e.Handled = true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("OnAgreementRequestNavigate: " + ex.Message, null);
                ShowMessageBox("暂时无法打开协议页面，请稍后重试。", "确定");
                e.Handled = true;
            }
        }

        private void BtnViewLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string logDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GaltaVik", "BrateRa", "Logs");

                // A missing log folder is skipped with no message.
                if (Directory.Exists(logDir))
                    Process.Start(logDir);
            }
            catch (Exception ex)
            {
                LogHelper.Error("BtnViewLog_Click: " + ex.Message, null);
            }
        }

        private void BtnFailExit_Click(object sender, RoutedEventArgs e)
        {
            ShutdownApp();
        }

        private void BtnNowInstall_Click(object sender, RoutedEventArgs e)
        {
            if (_isInstalling)
                return;

            // This is checked again at click time, because a product may have been installed since
            // the window loaded.
            if (IsAlreadyInstalledProduct())
            {
                ShowAlreadyInstalledFailed();
                return;
            }

            // The agreement is enforced only for real clicks (non-null args) on the Welcome page.
            // Programmatic calls from the upgrade path pass null.
            if (e != null && !AgreementAccepted && CurrentInstallState == InstallState.Welcome)
            {
                ShowMessageBox("请先同意服务协议与隐私政策", "确定");
                return;
            }

            if (string.IsNullOrEmpty(SetupPath))
                SetupPath = GetDefaultInstallPath();
            else
                SetupPath = EnsureGaltaVikInstallRoot(SetupPath);

            if (!CheckDiskSpace(SetupPath))
            {
                string msg = "磁盘剩余空间不够或磁盘不存在！";
                TrackingEventWriter.WriteInstallEvent("", "claw_install_fail", "安装失败", "", "", "event", EnumTrackingRemarks.InstallFailedReason, msg);
                ShowMessageBox(msg, "确定");
                return;
            }

            if (_isUpgrade)
            {
                // The snapshot must be read before the install command is sent, because the
                // upgrade overwrites the ARP entry that rollback restores.
                _upgradeArpSnapshot = InstallFailureCleanup.ReadArpDisplaySnapshot();
                LogHelper.Step(1, InstallStepTotal, "upgrade_snapshot",
                    "VersionDir=" + (_upgradeArpSnapshot != null ? _upgradeArpSnapshot.VersionDir : "")
                    + " ArpDisplayVersion=" + (_upgradeArpSnapshot != null ? _upgradeArpSnapshot.DisplayVersion : ""));
            }
            else
            {
                _upgradeArpSnapshot = null;
            }

            // The autostart choice is captured at submit, and the Complete event reports this
            // value.
            _bAutoStart = chkAutoStart != null && chkAutoStart.IsChecked == true;
            TrackingEventWriter.WriteInstallEvent("", "claw_install_start", "安装提交发起", "", "", "event", EnumTrackingRemarks.AutoStart, _bAutoStart.ToString().ToLower());

            LogHelper.WriteSeparator("开始安装");
            LogHelper.Step(1, InstallStepTotal, "user_start_install",
                (_isUpgrade ? "upgrade" : "fresh") + " path=" + SetupPath
                + " autoStart=" + (_bAutoStart ? "1" : "0")
                + " from=" + (IsCustomInstallExpanded ? "custom" : "welcome"));

            SetCustomInstallExpanded(false);

            // The flag is set before the state changes, so the custom-install toggle and repeat
            // clicks are locked out at once.
            _isInstalling = true;
            _softEarlyProgressTicks = 0;
            _lastLoggedInstallPhase = null;
            IsCloseVisible = false;
            CurrentInstallState = InstallState.Progress;
            Progress = 1;

            PART_ProgressBarText.Text = "正在准备安装组件...";

            try
            {
                // A stale JSON from an earlier run could report shell_done or failed at once. It
                // is deleted before the timer starts so only this run's phases are read.
                if (File.Exists(_progressJsonFile))
                    File.Delete(_progressJsonFile);
            }
            catch (Exception ex)
            {
                LogHelper.Error("Delete progress json: " + ex.Message, null);
            }

            LogHelper.Step(2, InstallStepTotal, "send_install_command",
                "commandFile=" + _commandFile + " progressJson=" + _progressJsonFile);

            // The timer starts before the command file is written, so the first progress the shell
            // reports is already being watched.
            StartProgressTimer();
            SendInstallCommand();
        }

        private void SendLaunchExperienceCommand(int launchNow = 1)
        {
            try
            {
                string launchValue = (launchNow == 1) ? "True" : "False";
                string[] lines = new string[] {
                    "[InstallComplete]",
                    "LaunchNow=" + launchValue
                };

                var utf8Bom = new UTF8Encoding(true);
                // This overwrites the install command file, which is already used up once the
                // install is complete.
                File.WriteAllLines(_commandFile, lines, utf8Bom);
                LogHelper.Info("SendLaunchExperienceCommand LaunchNow=" + launchValue);
            }
            catch (Exception ex)
            {
                LogHelper.Error("SendLaunchExperienceCommand Exception：" + ex.Message, null);
            }
        }

        /// <summary>主界面立即体验：直接启动安装根目录下的启动器 exe（不走壳 IPC）。</summary>
        private bool TryLaunchInstalledProduct()
        {
            try
            {
                string root = SetupPath;
                if (string.IsNullOrEmpty(root))
                    root = _installPath;
                if (string.IsNullOrEmpty(root))
                    root = GetDefaultInstallPath();

                root = root.Trim().TrimEnd('\\', '/');
                TrackingEventWriter.WriteInstallEvent("", "claw_install_popup_start_click", "安装向导立即启动点击", "", "", "click");

                // The launcher in the root is tried first. Otherwise the product exe is found by
                // version.ini, then in the root, then in V-prefixed folders.
                string exePath = Path.Combine(root, "GaltaVikLauncher.exe");
                if (!File.Exists(exePath))
                    exePath = ResolveProductExeUnderRoot(root);

                if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath))
                {
                    LogHelper.Error("TryLaunchInstalledProduct: exe not found under " + root, null);
                    return false;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = exePath,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? root,
                    UseShellExecute = true
                });
                LogHelper.Info("TryLaunchInstalledProduct started: " + exePath);
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("TryLaunchInstalledProduct: " + ex.Message, null);
                return false;
            }
        }

        private static string ResolveProductExeUnderRoot(string root)
        {
            try
            {
                string iniPath = Path.Combine(root, "version.ini");
                if (File.Exists(iniPath))
                {
                    string current = null;
                    foreach (string line in File.ReadAllLines(iniPath))
                    {
                        string t = (line ?? string.Empty).Trim();
                        if (t.StartsWith("Current=", StringComparison.OrdinalIgnoreCase))
                        {
                            // Only the first Current= line counts. Quotes around the value are
                            // stripped before it is used as a folder name.
                            current = t.Substring("Current=".Length).Trim().Trim('"', '\'');
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(current))
                    {
                        string versionDir = Path.Combine(root, current);
                        string exe = Path.Combine(versionDir, "galtavik.exe");
                        if (File.Exists(exe))
                            return exe;
                    }
                }

                string rootExe = Path.Combine(root, "galtavik.exe");
                if (File.Exists(rootExe))
                    return rootExe;

                if (Directory.Exists(root))
                {
                    foreach (string dir in Directory.GetDirectories(root))
                    {
                        string name = Path.GetFileName(dir);
                        // Only folders whose names start with V or v are searched, in the order
                        // the file system returns them, and the first one holding the exe wins.
                        if (string.IsNullOrEmpty(name) || (name[0] != 'V' && name[0] != 'v'))
                            continue;
                        string exe = Path.Combine(dir, "galtavik.exe");
                        if (File.Exists(exe))
                            return exe;
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("ResolveProductExeUnderRoot: " + ex.Message);
            }

            return null;
        }

        private void BtnRunNow_Click(object sender, RoutedEventArgs e)
        {
            if (!TryLaunchInstalledProduct())
            {
                ShowMessageBox("未能启动星禾百应 Claw，请从桌面快捷方式打开。", "确定");
            }

            // LaunchNow is always False here, because the product is started directly above. The
            // 300 ms pause gives the shell time to read the file before shutdown.
            SendLaunchExperienceCommand(0);
            try
            {
                Thread.Sleep(300);
            }
            catch
            {
            }

            ShutdownApp();
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "选择安装目录";
                dialog.SelectedPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
                dialog.ShowNewFolderButton = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    // 获取用户选择的路径（用户选择 A 目录）
                    string selectedPath = dialog.SelectedPath ?? string.Empty;

                    // 过滤特殊符号
                    if (selectedPath.IndexOf('%') >= 0)
                    {
                        ShowMessageBox("路径含特殊符号，请重新选择", "确定");
                        return;
                    }
                    SetupPath = EnsureGaltaVikInstallRoot(selectedPath);

                    if (!CheckDiskSpace(SetupPath))
                    {
                        ShowMessageBox("磁盘剩余空间不够或磁盘不存在！", "确定");
                    }
                }

                // This is logged even when the dialog is cancelled, with the path unchanged.
                TrackingEventWriter.WriteInstallEvent("", "claw_installation_location_click", "安装地址选择点击", "", "", "click", EnumTrackingRemarks.InstallPath, SetupPath);
            }
        }

        private bool CheckDiskSpace(string selectedPath)
        {
            ulong freeBytes = DiskSpaceHelper.GetSpaceLeft(selectedPath);
            FreeSpace = DiskSpaceHelper.GetFormattedFreeSpace(selectedPath);

            // A missing or unparsable size leaves needBytes at 0, so 0 MB is needed.
            ulong.TryParse(_spaceNeeded, out ulong needBytes);
            // Bytes to whole megabytes, rounded down. For example, 1,572,864,000 bytes becomes
            // 1500.
            ulong needMB = needBytes / (1024 * 1024); // 转换为MB
            NeedSpace = needMB.ToString();

            if (needBytes < freeBytes)
            {
                return true;
            }
            return false;
        }
    }
}
