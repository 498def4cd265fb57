using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BrateRa.Controls;
using BrateRa.Tracking;
using BrateRa.Utils;

namespace BrateRa
{
    /// <summary>
    /// 卸载向导：确认 → 卸载进度 → 完成 | 失败。
    /// 从安装根目录启动时先把自身复制到 TEMP 再启动副本，以便卸载能删除安装目录中的向导本身。
    /// </summary>
    public partial class UninstallWindow : BaseWindow
    {
        /// <summary>
        /// Only the relocated TEMP copy gets this prefix, and its value is the original install
        /// root.
        /// </summary>
        private const string InstallRootArg = "--install-root=";
        private const string RelocatedExeName = "SoldeZo.exe";

        /// <summary>页面状态：Welcome 确认页，Progress 卸载中，Complete 完成，Failed 失败。</summary>
        public static readonly DependencyProperty CurrentInstallStateProperty =
            DependencyProperty.Register("CurrentInstallState", typeof(InstallState), typeof(UninstallWindow),
                new PropertyMetadata(InstallState.Welcome));

        public InstallState CurrentInstallState
        {
            get { return (InstallState)GetValue(CurrentInstallStateProperty); }
            set { SetValue(CurrentInstallStateProperty, value); }
        }

        /// <summary>卸载进度 0–100。</summary>
        public int Progress
        {
            get { return (int)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register("Progress", typeof(int), typeof(UninstallWindow), new PropertyMetadata(0));

        private readonly string _installRoot;
        /// <summary>带 --install-root= 启动即为 TEMP 中的副本。</summary>
        private readonly bool _isRelocated;
        private bool _isUninstalling;

        public UninstallWindow(string[] args)
        {
            InitializeComponent();

            string rootFromArgs = App.TryGetPrefixedArg(args, InstallRootArg);
            _isRelocated = !string.IsNullOrWhiteSpace(rootFromArgs);
            // Trailing separators are trimmed so that the quoted root built during relocation
            // never ends in a backslash, which would escape the closing quote.
            _installRoot = (_isRelocated ? rootFromArgs : GetRunningExeDirectory()).TrimEnd('\\', '/');
            LogHelper.Info("UninstallWindow installRoot=" + _installRoot + " relocated=" + _isRelocated);

            DataContext = this;
            CloseRequested += UninstallWindow_CloseRequested;
        }

        private static string GetRunningExeDirectory()
        {
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
        }

        /// <summary>
        /// 从安装根目录启动时：复制到 TEMP、交接日志并启动副本，返回 true（本进程随即退出）。
        /// 已是副本，或复制/启动失败时返回 false，卸载在原位置进行。
        /// </summary>
        public bool TryRelocateToTemp()
        {
            if (_isRelocated)
                return false;

            try
            {
                string source = Assembly.GetExecutingAssembly().Location;
                // A new GUID-named folder per run keeps separate runs from sharing one copy.
                string tempDir = Path.Combine(Path.GetTempPath(), "SoldeZo_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempDir);
                string copy = Path.Combine(tempDir, RelocatedExeName);
                File.Copy(source, copy, true);

                string logFile = Logger.Instance.CurrentLogFilePath;
                // Quotes keep paths with spaces as single arguments for the copy.
                string arguments = "uninstall " + InstallRootArg + "\"" + _installRoot + "\" --log-file=\"" + logFile + "\"";
                LogHelper.StepInfo("uninstall_relocate_to_temp", "copy=" + copy + " args=" + arguments);

                // The log handle is closed first, so the copy can keep writing the same file.
                Logger.CloseForProcessHandoff();
                Process.Start(new ProcessStartInfo
                {
                    FileName = copy,
                    Arguments = arguments,
                    WorkingDirectory = tempDir,
                    UseShellExecute = true
                });
                return true;
            }
            catch (Exception ex)
            {
                LogHelper.Error("TryRelocateToTemp failed, uninstall runs in place", ex);
                return false;
            }
        }

        private void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            if (_isUninstalling)
                return;

            // IsChecked is nullable, and only an explicit check counts as true.
            bool cleanUserData = chkCleanUserData.IsChecked == true;
            TrackingEventWriter.WriteInstallEvent("", "claw_uninstall_start", "卸载提交发起", "", "", "event",
                EnumTrackingRemarks.UninstallCleanUserData, cleanUserData.ToString().ToLower());
            LogHelper.WriteSeparator("开始卸载");
            LogHelper.StepInfo("uninstall_begin", "root=" + _installRoot + " cleanUserData=" + cleanUserData);

            // Set before the worker starts, so repeat clicks and close requests are ignored until
            // the result is posted.
            _isUninstalling = true;
            IsCloseVisible = false;
            Progress = 0;
            CurrentInstallState = InstallState.Progress;

            // Runs off the UI thread, so the worker must route every UI change through the
            // Dispatcher.
            Task.Factory.StartNew(() => RunUninstall(cleanUserData));
        }

        private void RunUninstall(bool cleanUserData)
        {
            InstallFailureCleanup.CleanupContext ctx = null;
            try
            {
                ctx = InstallFailureCleanup.RunCleanup(_installRoot, "uninstall", "UNINSTALL",
                    (step, index, total) =>
                    {
                        LogHelper.Step(index + 1, total, step.Name, step.StatusText);
                        // Percent after each step; for example, index 2 of 8 gives 3 * 100 / 8 =
                        // 37, with the fraction truncated.
                        int percent = (int)((index + 1) * 100.0 / total);
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            PART_UninstallStepText.Text = step.StatusText;
                            Progress = percent;
                        }));
                    });
            }
            catch (Exception ex)
            {
                // When cleanup throws, ctx stays null and the run is reported as failed.
                LogHelper.Error("Uninstall cleanup unexpected error (see rollback log)", ex);
            }

            // The notice reads galtavik-config, so it runs before the user data folder is deleted.
            InstanceUninstallNotifier.TryNotifyBestEffort(null);

            if (cleanUserData)
            {
                try
                {
                    string home = GaltavikConfigReader.GetGaltavikHomePath();
                    if (Directory.Exists(home))
                        Directory.Delete(home, true);
                    LogHelper.Info("Deleted user data " + home);
                }
                catch (Exception ex)
                {
                    LogHelper.Error("Delete user data failed", ex);
                }
            }

            // Failure means cleanup threw or left the install directory incomplete. A failed user
            // data deletion does not change the result.
            bool succeeded = ctx != null && !ctx.InstallDirIncomplete;
            string failDescription = succeeded
                ? null
                : InstallFailureCleanup.AppendManualCleanupHint("卸载未完成", ctx);

            // Posted after the step updates at the same priority, so a late step cannot overwrite
            // the final 100.
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // This flag is cleared only here, on the UI thread, after which closing and
                // exiting work again.
                _isUninstalling = false;
                IsCloseVisible = true;
                Progress = 100;
                if (succeeded)
                {
                    LogHelper.StepInfo("uninstall_complete", "root=" + _installRoot);
                    // Set only on success.
                    App.CleanupGaltaVikLocalDataOnSuccessfulUninstallExit = true;
                    CurrentInstallState = InstallState.Complete;
                    return;
                }

                LogHelper.Error("Uninstall failed: " + failDescription, null);
                TrackingEventWriter.WriteInstallEvent("", "claw_uninstall_fail", "卸载失败", "", "", "event",
                    EnumTrackingRemarks.UninstallFailedReason, failDescription);
                PART_FailDescription.Text = "错误描述：" + failDescription;
                CurrentInstallState = InstallState.Failed;
            }));
        }

        private void UninstallWindow_CloseRequested(object sender, EventArgs e)
        {
            if (_isUninstalling)
                return;
            ShutdownApp();
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cancels every close attempt while the worker runs, not only the close button.
            if (_isUninstalling)
            {
                e.Cancel = true;
                return;
            }

            base.OnClosing(e);
        }

        private void BtnExit_Click(object sender, RoutedEventArgs e)
        {
            ShutdownApp();
        }

        private static void ShutdownApp()
        {
            if (Application.Current != null)
                Application.Current.Shutdown();
        }
    }
}
