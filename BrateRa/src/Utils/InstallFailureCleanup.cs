/*
 * Rolls back a failed install or upgrade of a per-user Windows app and decides whether an install
 * has finished and must not be rolled back. LooksLikeFinalizedInstall first reads phase markers in
 * a ProgramData progress JSON, then falls back to disk evidence: an HKCU uninstall entry,
 * version.ini and the product executable. RunCleanup passes one CleanupContext through five
 * ordered steps: kill setup processes, delete progress files, registry keys and Run values,
 * install-folder contents, then shortcuts. RunUpgradeCleanup deletes only the new version folder
 * and restores version markers and uninstall display values, using a snapshot that
 * ReadArpDisplaySnapshot must take before the upgrade overwrites them. MapErrorCode and
 * MapErrorDescription turn failure text into codes and Chinese user messages.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;

namespace BrateRa.Utils
{
    /// <summary>
    /// 自定义安装器安装失败后的自动清理（非 Inno 产物）。
    /// </summary>
    public static class InstallFailureCleanup
    {
        /// <summary>
        /// GUID of the per-user uninstall entry. Appended to UninstallSubKeyPrefix wherever that
        /// entry is read, written or deleted.
        /// </summary>
        public const string ProductArpGuid = "cb26932c-6b28-5fb5-8b23-178412d3dfad";
        /// <summary>
        /// HKCU key that holds the VersionDir value. ReadRegistryVersionDir reads it, upgrade
        /// rollback rewrites or deletes the value, and full cleanup deletes the whole tree.
        /// </summary>
        public const string ProductRegistrySubKey = @"Software\Evritra\com.galtavik.app";
        /// <summary>
        /// Second HKCU product key. The only use in this code is its deletion in
        /// ClearPartialInstallRegistry.
        /// </summary>
        public const string LegacyRegistrySubKey = @"Software\Evritra\GaltaVik";

        /// <summary>
        /// Relative to HKCU in every use here. The trailing backslash lets the GUID be appended
        /// directly.
        /// </summary>
        private const string UninstallSubKeyPrefix = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// 升级覆盖前快照（ARP、VersionDir）；清理脚本必须在增量覆盖前由外部保存。
        /// </summary>
        public static ArpDisplaySnapshot ReadArpDisplaySnapshot()
        {
            // All four fields start null, and any value that cannot be read stays null.
            var snap = new ArpDisplaySnapshot();
            // VersionDir comes from the product key, not the uninstall entry, so it is captured
            // even when the uninstall entry is missing. The helper already trims it and swallows
            // errors.
            snap.VersionDir = ReadRegistryVersionDir();
            const string arpPath = UninstallSubKeyPrefix + ProductArpGuid;
            try
            {
                // Read-only open. A missing key gives null, and the display fields then stay null
                // instead of throwing.
                using (var k = Registry.CurrentUser.OpenSubKey(arpPath))
                {
                    if (k != null)
                    {
                        // The `as string` cast turns a value of another registry type, such as a
                        // DWORD, into null instead of throwing.
                        snap.DisplayName = k.GetValue("DisplayName") as string;
                        snap.DisplayIcon = k.GetValue("DisplayIcon") as string;
                        snap.DisplayVersion = k.GetValue("DisplayVersion") as string;
                    }
                }
            }
            catch
            {
                // ignore
            }

            // Trimming every field makes the later comparisons in RestoreArpDisplaySnapshot ignore
            // surrounding whitespace.
            if (snap.VersionDir != null) snap.VersionDir = snap.VersionDir.Trim();
            if (snap.DisplayName != null) snap.DisplayName = snap.DisplayName.Trim();
            if (snap.DisplayIcon != null) snap.DisplayIcon = snap.DisplayIcon.Trim();
            if (snap.DisplayVersion != null) snap.DisplayVersion = snap.DisplayVersion.Trim();

            return snap;
        }

        /// <summary>
        /// Machine-wide ProgramData folder that holds both progress JSON files.
        /// ClearProgressJsonFiles removes it only after it has become empty.
        /// </summary>
        public static string GetProgressDir()
        {
            string common = Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(common, "galtavik");
        }

        /// <summary>
        /// Read by the finalize checks below and deleted by the clear_progress_json step.
        /// </summary>
        public static string GetInstallProgressJsonPath()
        {
            return Path.Combine(GetProgressDir(), "install-progress.json");
        }

        /// <summary>
        /// Never read here; only deleted during cleanup.
        /// </summary>
        public static string GetUninstallProgressJsonPath()
        {
            return Path.Combine(GetProgressDir(), "uninstall-progress.json");
        }

        /// <summary>
        /// Lowercases phase and message joined by a space, then tests keyword groups in a fixed
        /// order where the first match wins. Example: "extract python runtime" contains both
        /// "python" and "extract" but returns PYTHON_UNPACK_FAILED because that test comes first. A
        /// null phase or message counts as empty, so (null, null) gives UNKNOWN_ERROR.
        /// </summary>
        public static string MapErrorCode(string phase, string message)
        {
            // ToLowerInvariant does not change the Chinese keywords, so the ordinal searches below
            // still match them.
            string text = ((phase ?? "") + " " + (message ?? "")).ToLowerInvariant();
            // Registry keywords are tested first, so "registry file write error" becomes
            // REGISTRY_WRITE_FAILED, not FILE_WRITE_FAILED.
            if (text.IndexOf("regist", StringComparison.Ordinal) >= 0
                || text.IndexOf("注册表", StringComparison.Ordinal) >= 0
                || text.IndexOf("arp", StringComparison.Ordinal) >= 0)
                return "REGISTRY_WRITE_FAILED";
            if (text.IndexOf("openclaw", StringComparison.Ordinal) >= 0)
                return "OPENCLAW_UNPACK_FAILED";
            if (text.IndexOf("python", StringComparison.Ordinal) >= 0)
                return "PYTHON_UNPACK_FAILED";
            // Tested before the generic file keywords, so "extract setup engine" becomes
            // ENGINE_START_FAILED even though it contains "extract".
            if (text.IndexOf("setup engine", StringComparison.Ordinal) >= 0
                || text.IndexOf("extract setup", StringComparison.Ordinal) >= 0
                || text.IndexOf("product installer", StringComparison.Ordinal) >= 0)
                return "ENGINE_START_FAILED";
            // Comes before the file group, so "file copy timed out" becomes INSTALL_TIMEOUT.
            if (text.IndexOf("timed out", StringComparison.Ordinal) >= 0
                || text.IndexOf("timeout", StringComparison.Ordinal) >= 0)
                return "INSTALL_TIMEOUT";
            // Broad group: any text containing "file", "write", "disk", "extract" or "unpack"
            // stops here, so later groups only see text without these words.
            if (text.IndexOf("file", StringComparison.Ordinal) >= 0
                || text.IndexOf("write", StringComparison.Ordinal) >= 0
                || text.IndexOf("disk", StringComparison.Ordinal) >= 0
                || text.IndexOf("extract", StringComparison.Ordinal) >= 0
                || text.IndexOf("unpack", StringComparison.Ordinal) >= 0
                || text.IndexOf("文件", StringComparison.Ordinal) >= 0
                || text.IndexOf("写入", StringComparison.Ordinal) >= 0)
                return "FILE_WRITE_FAILED";
            // Only reached when no earlier group matched. A message about an unexpected exit that
            // also mentions a file therefore maps to FILE_WRITE_FAILED.
            if (text.IndexOf("inno", StringComparison.Ordinal) >= 0
                || text.IndexOf("意外退出", StringComparison.Ordinal) >= 0)
                return "INNO_EXITED";
            return "UNKNOWN_ERROR";
        }

        /// <summary>
        /// Maps a code, compared case-insensitively, to a Chinese summary and appends the trimmed
        /// fallback as detail. A null, empty or whitespace-only fallback counts as no detail, so
        /// only the summary is returned.
        /// </summary>
        public static string MapErrorDescription(string code, string fallback)
        {
            string detail = string.IsNullOrWhiteSpace(fallback) ? null : fallback.Trim();
            if (string.Equals(code, "OPENCLAW_UNPACK_FAILED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("运行时组件解压失败", detail);
            if (string.Equals(code, "PYTHON_UNPACK_FAILED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("Python 运行时解压失败", detail);
            if (string.Equals(code, "ENGINE_START_FAILED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("安装引擎启动失败", detail);
            if (string.Equals(code, "INSTALL_TIMEOUT", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("安装超时", detail);
            if (string.Equals(code, "FILE_WRITE_FAILED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("文件写入失败", detail);
            if (string.Equals(code, "REGISTRY_WRITE_FAILED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("注册表写入失败", detail);
            if (string.Equals(code, "INNO_EXITED", StringComparison.OrdinalIgnoreCase))
                return AppendDetail("安装程序意外退出", detail);
            // Here the detail, if any, replaces the default text completely instead of being
            // appended to a summary.
            if (string.Equals(code, "ALREADY_INSTALLED", StringComparison.OrdinalIgnoreCase))
                return detail ?? "本机已安装，无法重复安装";
            // Unknown or null codes, including UNKNOWN_ERROR, show the detail alone, or a generic
            // unknown-error text when there is no detail.
            if (!string.IsNullOrEmpty(detail))
                return detail;
            return "未知错误";
        }

        /// <summary>
        /// Avoids repeating the summary. If the detail already contains it (ignoring case), the
        /// detail is returned alone. Example: summary "安装超时" with detail "安装超时 (300s)" returns the
        /// detail unchanged, while detail "disk full" gives "安装超时：disk full".
        /// </summary>
        private static string AppendDetail(string summary, string detail)
        {
            if (string.IsNullOrEmpty(detail))
                return summary;
            if (detail.IndexOf(summary, StringComparison.OrdinalIgnoreCase) >= 0)
                return detail;
            return summary + "：" + detail;
        }

        /// <summary>
        /// Adds the manual-delete hint only when ctx reports residue in the install directory and a
        /// path is known. Otherwise the base text is returned unchanged, even when it is null.
        /// </summary>
        public static string AppendManualCleanupHint(string baseDescription, CleanupContext ctx)
        {
            if (ctx == null || !ctx.InstallDirIncomplete || string.IsNullOrWhiteSpace(ctx.InstallPath))
                return baseDescription;
            string hint = "部分文件可能仍被占用，清理未彻底。请手动删除安装目录："
                          + ctx.InstallPath.Trim();
            if (string.IsNullOrWhiteSpace(baseDescription))
                return hint;
            // Strips trailing Chinese or ASCII full stops and exclamation marks so exactly one
            // Chinese full stop separates the text from the hint. Example: "文件写入失败！" becomes
            // "文件写入失败。" followed by the hint.
            return baseDescription.Trim().TrimEnd('。', '.', '！', '!') + "。" + hint;
        }

        /// <summary>
        /// Alias that returns LooksLikeFinalizedInstall's verdict unchanged.
        /// </summary>
        public static bool LooksLikeSuccessfulProduct(string installPath)
        {
            return LooksLikeFinalizedInstall(installPath);
        }

        /// <summary>
        /// 判定安装是否已落定（不得回滚）：
        /// 1. install-progress.json 出现 shell_done 信号即成立；
        /// 2. 否则依据双盘文件判定；进度文件仍在且不是失败态时视为未装完。
        /// </summary>
        public static bool LooksLikeFinalizedInstall(string installPath)
        {
            // Checked first. The shell-done reader itself returns false when the same file also
            // shows a failure phase.
            if (InstallProgressIndicatesShellDone())
                return true;
            // Computed before the branches so both the failure branch and the no-progress-file
            // branch can use it.
            bool dualDisk = HasDualDiskFinalizeSignals(installPath);
            // A failed phase does not rule out a finished install on its own; the disk evidence
            // decides. Example: failed phase plus all disk signals present gives true.
            if (InstallProgressIndicatesTerminalFailure())
                return dualDisk;
            // A non-empty progress file with neither shell_done nor a failure phase means setup is
            // still in progress, so the result is false even when the disk looks complete.
            if (InstallProgressFilePresent())
                return false;
            // No progress file, or an empty one: the disk signals alone decide. This is the case
            // after ClearProgressJsonFiles has run.
            return dualDisk;
        }

        /// <summary>
        /// 双盘：ARP 指向脚本 + version.ini 已有当前版本 + 产品目录存在 galtavik.exe。
        /// </summary>
        public static bool HasDualDiskFinalizeSignals(string installPath)
        {
            // Each missing signal returns false immediately. The order is the uninstall command,
            // then version.ini Current, then the executable.
            if (string.IsNullOrWhiteSpace(installPath)) return false;
            // Trailing separators are removed so "C:\App\" and "C:\App" give the same root.
            string root = installPath.Trim().TrimEnd('\\', '/');
            if (!Directory.Exists(root))
                return false;
            try
            {
                // This is read from HKCU regardless of installPath, so it does not tie the
                // uninstall entry to this particular folder.
                if (!ArpUninstallPointsToShell())
                    return false;
                string verIni = Path.Combine(root, "version.ini");
                if (!File.Exists(verIni))
                    return false;
                string verText = File.ReadAllText(verIni);
                bool hasVersion = false;
                // Splitting on both CR and LF with empty entries removed handles CRLF, LF and
                // blank lines the same way.
                foreach (string raw in verText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = raw.Trim();
                    // The prefix match ignores case, so "current=V2" counts. "Current=" followed
                    // by nothing or only spaces does not count. The value is only required to be
                    // non-empty, not compared with any expected version.
                    if (line.StartsWith("Current=", StringComparison.OrdinalIgnoreCase)
                        && !string.IsNullOrEmpty(line.Substring("Current=".Length).Trim()))
                    {
                        hasVersion = true;
                        break;
                    }
                }
                if (!hasVersion)
                    return false;
                // The executable may sit in the root or in a direct V-named child folder.
                return HasProductExeUnderRoot(root);
            }
            catch (Exception ex)
            {
                // Read or I/O errors go to RollbackLog and the method falls through to false.
                RollbackLog.Error("HasDualDiskFinalizeSignals", ex);
            }
            return false;
        }

        /// <summary>
        /// Plain case-insensitive substring search on the raw JSON, not a parse. Only
        /// `"phase":"failed"` / `"phase":"error"` with no space or exactly one space after the
        /// colon are recognised.
        /// </summary>
        public static bool InstallProgressIndicatesTerminalFailure()
        {
            try
            {
                string progressFile = GetInstallProgressJsonPath();
                // A missing or empty file does not count as a failure.
                if (!File.Exists(progressFile)) return false;
                string text = File.ReadAllText(progressFile);
                if (string.IsNullOrEmpty(text)) return false;
                if (text.IndexOf("\"phase\":\"failed\"", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (text.IndexOf("\"phase\":\"error\"", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (text.IndexOf("\"phase\": \"failed\"", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (text.IndexOf("\"phase\": \"error\"", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            catch (Exception ex)
            {
                RollbackLog.Error("InstallProgressIndicatesTerminalFailure", ex);
            }
            return false;
        }

        /// <summary>
        /// Uses the same substring approach as the failure check, looking for the shell_done phase.
        /// </summary>
        public static bool InstallProgressIndicatesShellDone()
        {
            try
            {
                string progressFile = GetInstallProgressJsonPath();
                if (!File.Exists(progressFile)) return false;
                string text = File.ReadAllText(progressFile);
                if (string.IsNullOrEmpty(text)) return false;
                // A failure phase anywhere in the file overrides shell_done, so a file that
                // contains both counts as not done. The helper reads the file a second time to
                // decide this.
                if (InstallProgressIndicatesTerminalFailure()) return false;
                if (text.IndexOf("\"phase\":\"shell_done\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
                if (text.IndexOf("\"phase\": \"shell_done\"", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch (Exception ex)
            {
                RollbackLog.Error("InstallProgressIndicatesShellDone", ex);
            }
            return false;
        }

        /// <summary>
        /// A zero-byte file counts as absent, which matches the empty-text checks in the two phase
        /// readers. Access errors also give false.
        /// </summary>
        public static bool InstallProgressFilePresent()
        {
            try
            {
                string progressFile = GetInstallProgressJsonPath();
                return File.Exists(progressFile) && new FileInfo(progressFile).Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// True when UninstallString or QuietUninstallString contains the installer executable's
        /// name, ignoring case. Missing values become empty strings, and registry errors are
        /// swallowed and give false.
        /// </summary>
        public static bool ArpUninstallPointsToShell()
        {
            const string arpPath = UninstallSubKeyPrefix + ProductArpGuid;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(arpPath))
                {
                    if (k == null) return false;
                    string us = k.GetValue("UninstallString") as string ?? "";
                    string qs = k.GetValue("QuietUninstallString") as string ?? "";
                    if (us.IndexOf("BaiyingInstaller", StringComparison.OrdinalIgnoreCase) >= 0
                        || qs.IndexOf("BaiyingInstaller", StringComparison.OrdinalIgnoreCase) >= 0)
                        return true;
                }
            }
            catch
            {
                // ignore
            }
            return false;
        }

        /// <summary>
        /// Checks the root, then each immediate subfolder whose name starts with V or v. No digit
        /// is required after the letter here, unlike the version-folder tests elsewhere. The search
        /// goes only one level deep.
        /// </summary>
        private static bool HasProductExeUnderRoot(string root)
        {
            try
            {
                if (File.Exists(Path.Combine(root, "galtavik.exe"))) return true;
                foreach (string sub in Directory.GetDirectories(root))
                {
                    string name = Path.GetFileName(sub);
                    if (string.IsNullOrEmpty(name)) continue;
                    if (!name.StartsWith("V", StringComparison.OrdinalIgnoreCase)
                        && !name.StartsWith("v", StringComparison.OrdinalIgnoreCase))
                        continue;
                    if (File.Exists(Path.Combine(sub, "galtavik.exe"))) return true;
                }
            }
            catch (Exception ex)
            {
                RollbackLog.Error("HasProductExeUnderRoot", ex);
            }
            return false;
        }

        /// <summary>
        /// Returns the five full-cleanup steps in run order. The actions do not use installPath;
        /// they read the path from the CleanupContext passed when they run. Killing setup processes
        /// first releases files they may hold before the directory step tries to delete them.
        /// </summary>
        public static CleanupStep[] BuildSteps(string installPath)
        {
            return new[]
            {
                new CleanupStep
                {
                    // Name and StatusText are only written to the log and passed to the progress
                    // callback. Action does the work.
                    Name = "kill_engine",
                    StatusText = "正在结束安装进程…",
                    Action = ctx => KillInstallEngines(ctx)
                },
                new CleanupStep
                {
                    Name = "clear_progress_json",
                    StatusText = "正在清理进度文件…",
                    Action = ctx => ClearProgressJsonFiles(ctx)
                },
                new CleanupStep
                {
                    Name = "clear_registry",
                    StatusText = "正在清理注册表…",
                    Action = ctx => ClearPartialInstallRegistry(ctx)
                },
                new CleanupStep
                {
                    Name = "clear_install_dir",
                    StatusText = "正在清理安装目录…",
                    Action = ctx => ClearPartialInstallDirectory(ctx)
                },
                new CleanupStep
                {
                    Name = "clear_shortcuts",
                    StatusText = "正在清理快捷方式…",
                    Action = ctx => ClearPartialShortcuts(ctx)
                }
            };
        }

        /// <summary>
        /// 安装失败后全量清理（5 步）。顺序；失败逐项记录日志与 CleanupContext。
        /// </summary>
        public static CleanupContext RunCleanup(
            string installPath,
            string reason,
            string errorCode,
            Action<CleanupStep, int, int> onStepProgress = null)
        {
            // One context is shared by all steps. Each step records its failures in it, and the
            // directory steps set InstallDirIncomplete.
            var ctx = new CleanupContext { InstallPath = installPath };
            // BeginSession and EndSession bracket every log line written during this run.
            RollbackLog.BeginSession(reason, installPath, errorCode);
            CleanupStep[] steps = BuildSteps(installPath);
            for (int i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                // The callback gets the step, a zero-based index and the total before the step
                // runs. Its exceptions are swallowed, so a failing callback cannot stop cleanup.
                if (onStepProgress != null)
                {
                    try { onStepProgress(step, i, steps.Length); } catch { }
                }
                RollbackLog.Info("step " + (i + 1) + "/" + steps.Length + ": " + step.Name + " — " + step.StatusText);
                try
                {
                    // A step that throws is counted as one failure and the loop moves on. Steps
                    // also record internal failures without throwing, so FailureCount can be
                    // larger than the number of steps.
                    step.Action(ctx);
                    RollbackLog.Info("step ok: " + step.Name);
                }
                catch (Exception ex)
                {
                    ctx.RecordFailure("step", step.Name, ex);
                }
            }

            // After all steps, any file or folder left in the root marks the directory incomplete.
            // This includes subfolders that ClearPartialInstallDirectory keeps on purpose.
            MarkInstallDirResidueIfNeeded(ctx);
            RollbackLog.EndSession(ctx.FailureCount > 0, ctx.InstallDirIncomplete);
            return ctx;
        }

        /// <summary>
        /// 升级中途失败：仅清理 V{new} 与版本标记，恢复旧产品可启动；不删总目录。
        /// </summary>
        public static CleanupContext RunUpgradeCleanup(
            string installPath,
            string reason,
            string errorCode,
            Action<CleanupStep, int, int> onStepProgress = null,
            ArpDisplaySnapshot arpSnapshot = null)
        {
            // Shared by the five upgrade steps, as in RunCleanup.
            var ctx = new CleanupContext { InstallPath = installPath };
            RollbackLog.BeginSession("upgrade:" + reason, installPath, errorCode);
            string previousDir;
            string newDir;
            // Resolved once, before any step runs. The lambdas below capture these locals, so they
            // use the values found here even after delete_vnew and the marker restore change the
            // disk and the registry.
            ResolveUpgradeVersionDirs(installPath, arpSnapshot != null ? arpSnapshot.VersionDir : null,
                out previousDir, out newDir);
            RollbackLog.Info("upgrade previous=" + previousDir + " new=" + newDir);
            // HasAny is true when the snapshot has a VersionDir or any display value. This only
            // controls the two log lines.
            if (arpSnapshot != null && arpSnapshot.HasAny)
            {
                RollbackLog.Info("SavedVersionDir=" + arpSnapshot.VersionDir);
                RollbackLog.Info("ARP snapshot DisplayVersion=" + arpSnapshot.DisplayVersion);
            }

            // Unlike full cleanup, no registry key, shortcut or root-level file is deleted. Only
            // the new version folder is removed, so the earlier version stays in place.
            var steps = new[]
            {
                new CleanupStep
                {
                    Name = "kill_engine",
                    StatusText = "正在结束安装进程…",
                    Action = c => KillInstallEngines(c)
                },
                new CleanupStep
                {
                    Name = "clear_progress_json",
                    StatusText = "正在清理进度文件…",
                    Action = c => ClearProgressJsonFiles(c)
                },
                new CleanupStep
                {
                    Name = "delete_vnew",
                    StatusText = "正在清理新版本目录…",
                    Action = c => DeleteUpgradeNewVersionDir(c, newDir)
                },
                new CleanupStep
                {
                    Name = "restore_version_markers",
                    StatusText = "正在恢复版本信息…",
                    Action = c =>
                    {
                        // Version markers are restored first, then the uninstall display values,
                        // inside one step. If the first call throws, the display restore is
                        // skipped and the whole step counts as one failure.
                        RestoreUpgradeVersionMarkers(c, previousDir, newDir,
                            arpSnapshot != null ? arpSnapshot.VersionDir : null);
                        RestoreArpDisplaySnapshot(c, arpSnapshot, newDir);
                    }
                },
                new CleanupStep
                {
                    Name = "rehijack_arp_uninstall",
                    StatusText = "正在恢复卸载入口…",
                    Action = c => RestoreArpUninstallHijack(c)
                }
            };

            // Same loop as in RunCleanup, except the progress log line leaves out StatusText.
            for (int i = 0; i < steps.Length; i++)
            {
                var step = steps[i];
                if (onStepProgress != null)
                {
                    try { onStepProgress(step, i, steps.Length); } catch { }
                }
                RollbackLog.Info("step " + (i + 1) + "/" + steps.Length + ": " + step.Name);
                try
                {
                    step.Action(ctx);
                    RollbackLog.Info("step ok: " + step.Name);
                }
                catch (Exception ex)
                {
                    ctx.RecordFailure("step", step.Name, ex);
                }
            }

            // Here residue means only that the new version folder still exists; the rest of the
            // install directory is meant to stay. EnsureVersionDirName adds the V, so newDir "2.1"
            // checks the folder "V2.1".
            if (!string.IsNullOrEmpty(newDir) && !string.IsNullOrEmpty(installPath)
                && Directory.Exists(Path.Combine(installPath.Trim().TrimEnd('\\', '/'), EnsureVersionDirName(newDir))))
            {
                ctx.InstallDirIncomplete = true;
            }

            RollbackLog.EndSession(ctx.FailureCount > 0, ctx.InstallDirIncomplete);
            return ctx;
        }

        /// <summary>
        /// Trims the input and returns "" for null or blank. Turns a lowercase v before a digit
        /// into V, puts V in front of a name that starts with a digit, and leaves anything else
        /// unchanged. Examples: " v2.1 " gives "V2.1", "2.1" gives "V2.1", "Vx" stays "Vx", "beta"
        /// stays "beta".
        /// </summary>
        public static string EnsureVersionDirName(string raw)
        {
            string n = (raw ?? "").Trim();
            if (n.Length == 0) return "";
            if (n.Length >= 2 && (n[0] == 'V' || n[0] == 'v') && char.IsDigit(n[1]))
                return "V" + n.Substring(1);
            if (char.IsDigit(n[0])) return "V" + n;
            return n;
        }

        /// <summary>
        /// Compares the normalized names ignoring case, so "2.1", "v2.1" and "V2.1" are all equal.
        /// Null and "" both normalize to "" and so match each other.
        /// </summary>
        private static bool SameVersionDir(string a, string b)
        {
            return string.Equals(EnsureVersionDirName(a), EnsureVersionDirName(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// previous 取升级前快照的 VersionDir（无快照时取 version.ini Current，再缺失时取注册表 VersionDir）；
        /// new 优先 version.ini Pending；若 Pending 已被清空，则取与 previous 不同的注册表 VersionDir，最后扫描 V* 目录兜底。
        /// </summary>
        private static void ResolveUpgradeVersionDirs(string installPath, string savedVersionDir, out string previousDir, out string newDir)
        {
            // Both outputs start empty. An empty newDir makes delete_vnew and the marker restore
            // do nothing.
            previousDir = "";
            newDir = "";
            string root = (installPath ?? "").Trim().TrimEnd('\\', '/');
            string curFromIni = null;
            string pendingFromIni = null;
            try
            {
                string verIni = Path.Combine(root, "version.ini");
                if (File.Exists(verIni))
                {
                    foreach (string raw in File.ReadAllLines(verIni))
                    {
                        // Later lines overwrite earlier ones, so with duplicate keys the last one
                        // wins. "CurrentVersionDir=" does not match the "Current=" prefix, because
                        // a V follows "Current" instead of "=".
                        string line = (raw ?? "").Trim();
                        if (line.StartsWith("Current=", StringComparison.OrdinalIgnoreCase))
                            curFromIni = line.Substring("Current=".Length).Trim();
                        else if (line.StartsWith("Pending=", StringComparison.OrdinalIgnoreCase))
                            pendingFromIni = line.Substring("Pending=".Length).Trim();
                    }
                }
            }
            catch (Exception ex)
            {
                // A read error leaves both ini values null, so the registry fallbacks below
                // decide.
                RollbackLog.Error("read version.ini", ex);
            }

            // previous = 升级前版本：快照优先，因为 Current 与注册表可能已被安装脚本推进到新版本
            previousDir = EnsureVersionDirName(savedVersionDir);
            if (string.IsNullOrEmpty(previousDir))
                previousDir = EnsureVersionDirName(curFromIni);
            if (string.IsNullOrEmpty(previousDir))
                previousDir = EnsureVersionDirName(ReadRegistryVersionDir());

            // new = 正在升级到的版本：优先 version.ini Pending
            newDir = EnsureVersionDirName(pendingFromIni);

            // Pending 已被安装脚本清空时：取注册表 VersionDir（与 previous 不同时才视为 new）
            string regDir = EnsureVersionDirName(ReadRegistryVersionDir());
            // Example: snapshot "V1", ini Current "V2", Pending empty, registry "V2". Previous
            // becomes "V1" from the snapshot, Pending gives an empty newDir, and the registry "V2"
            // differs from "V1", so newDir becomes "V2".
            if (string.IsNullOrEmpty(newDir) && !string.IsNullOrEmpty(regDir) && !SameVersionDir(regDir, previousDir))
                newDir = regDir;

            // 最后兜底：根目录下非 previous 的 V* 目录（可能误伤升级前残留目录，仅作最后手段）
            if (string.IsNullOrEmpty(newDir) && Directory.Exists(root))
            {
                // Folder enumeration order is not guaranteed, so when several candidates exist,
                // which one is taken is not fixed.
                try
                {
                    foreach (string sub in Directory.GetDirectories(root))
                    {
                        string name = Path.GetFileName(sub);
                        if (string.IsNullOrEmpty(name)) continue;
                        // Only a V or v followed by a digit qualifies here, so names like "vendor"
                        // are skipped.
                        if (name.Length < 2 || (name[0] != 'V' && name[0] != 'v') || !char.IsDigit(name[1])) continue;
                        // If previousDir is empty, it normalizes to "", which no qualifying name
                        // matches, so the first V-digit folder is taken.
                        if (SameVersionDir(name, previousDir)) continue;
                        newDir = EnsureVersionDirName(name);
                        break;
                    }
                }
                catch (Exception ex)
                {
                    RollbackLog.Error("scan V* for upgrade new", ex);
                }
            }
        }

        /// <summary>
        /// Returns the trimmed VersionDir, or null when the key or value is missing, is not a
        /// string, is blank, or cannot be read. Errors are swallowed.
        /// </summary>
        private static string ReadRegistryVersionDir()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProductRegistrySubKey))
                {
                    string v = k != null ? k.GetValue("VersionDir") as string : null;
                    if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Recursively deletes only root plus the normalized newDir. It returns quietly when the
        /// context, path or newDir is blank, and only logs when the folder is already gone.
        /// </summary>
        private static void DeleteUpgradeNewVersionDir(CleanupContext ctx, string newDir)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.InstallPath) || string.IsNullOrWhiteSpace(newDir))
                return;
            string root = ctx.InstallPath.Trim().TrimEnd('\\', '/');
            // Normalizing means a newDir of "2.1" targets the folder "V2.1".
            string target = Path.Combine(root, EnsureVersionDirName(newDir));
            if (!Directory.Exists(target))
            {
                RollbackLog.Info("Vnew dir absent: " + target);
                return;
            }
            try
            {
                Directory.Delete(target, recursive: true);
                RollbackLog.Info("deleted Vnew dir " + target);
            }
            catch (Exception ex)
            {
                // Setting the flag here makes AppendManualCleanupHint tell the user to delete the
                // folder by hand.
                ctx.InstallDirIncomplete = true;
                ctx.RecordFailure("delete_vnew", target, ex);
            }
        }

        /// <summary>
        /// Does nothing when newDir is blank, so no marker is touched unless a failed version was
        /// identified.
        /// </summary>
        private static void RestoreUpgradeVersionMarkers(CleanupContext ctx, string previousDir, string newDir, string savedVersionDir)
        {
            if (string.IsNullOrWhiteSpace(newDir)) return;
            string prev = EnsureVersionDirName(previousDir);
            string failNorm = EnsureVersionDirName(newDir);
            // The snapshot value is compared raw (trimmed) with the current registry text, while
            // checks against the failed version use normalized names.
            string savedReg = (savedVersionDir ?? "").Trim();
            string curReg = ReadRegistryVersionDir() ?? "";
            string curRegNorm = EnsureVersionDirName(curReg);
            // With a snapshot, the registry is rewritten when its text differs from the snapshot
            // or already names the failed version. Example: snapshot "V1", current "V2", failed
            // "V2" writes back "V1". A current value equal to "V1" is left alone.
            if (!string.IsNullOrEmpty(savedReg))
            {
                if (!string.Equals(curReg, savedReg, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrEmpty(failNorm) && SameVersionDir(curRegNorm, failNorm)))
                {
                    WriteRegistryVersionDir(savedReg, ctx);
                    RollbackLog.Info("restored registry VersionDir snapshot=" + savedReg);
                }
                else
                    RollbackLog.Info("VersionDir already matches snapshot");
            }
            else if (!string.IsNullOrEmpty(curRegNorm) && SameVersionDir(curRegNorm, failNorm))
            {
                // Without a snapshot there is no earlier value to write, so VersionDir is deleted,
                // but only when it names the failed version.
                DeleteRegistryVersionDir(ctx);
                RollbackLog.Info("deleted registry VersionDir (no snapshot)");
            }
            else
                RollbackLog.Info("no VersionDir snapshot; leave cur=" + curReg);

            // The registry rollback above runs even when ctx is null. The version.ini part needs
            // ctx for the install path.
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.InstallPath)) return;
            string root = ctx.InstallPath.Trim().TrimEnd('\\', '/');
            string verIni = Path.Combine(root, "version.ini");
            if (!File.Exists(verIni)) return;
            try
            {
                var lines = File.ReadAllLines(verIni);
                bool changed = false;
                // Lines are replaced in place, keeping their order. Lines that match no rule keep
                // their original text, including whitespace.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = (lines[i] ?? "").Trim();
                    if (line.StartsWith("Pending=", StringComparison.OrdinalIgnoreCase))
                    {
                        string pv = line.Substring("Pending=".Length).Trim();
                        // Pending is cleared only when it names the failed version, so a Pending
                        // for another version stays.
                        if (!string.IsNullOrEmpty(pv) && SameVersionDir(pv, failNorm))
                        {
                            lines[i] = "Pending=";
                            changed = true;
                        }
                    }
                    else if (line.StartsWith("Current=", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(prev))
                    {
                        string cv = line.Substring("Current=".Length).Trim();
                        // Example: Current=V2 with failed version V2 and previous V1 becomes
                        // Current=V1. Nothing changes when no previous version is known.
                        if (!string.IsNullOrEmpty(cv) && SameVersionDir(cv, failNorm))
                        {
                            lines[i] = "Current=" + prev;
                            changed = true;
                        }
                    }
                    else if (line.StartsWith("CurrentVersionDir=", StringComparison.OrdinalIgnoreCase)
                             && !string.IsNullOrEmpty(prev))
                    {
                        string cvd = line.Substring("CurrentVersionDir=".Length).Trim();
                        // This value holds a path, so it is matched by substring. A value
                        // containing the failed folder name is replaced by the full path
                        // root\prev.
                        if (!string.IsNullOrEmpty(cvd) && cvd.IndexOf(failNorm, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            lines[i] = "CurrentVersionDir=" + Path.Combine(root, prev);
                            changed = true;
                        }
                    }
                }
                // The file is written only when some line changed.
                if (changed)
                {
                    File.WriteAllLines(verIni, lines);
                    RollbackLog.Info("restored version.ini markers");
                }
            }
            catch (Exception ex)
            {
                // With ctx the failure is counted. Without ctx it is only logged.
                if (ctx != null)
                    ctx.RecordFailure("restore_version_ini", verIni, ex);
                else
                    RollbackLog.Error("restore version.ini", ex);
            }
        }

        /// <summary>
        /// Skips when the snapshot has no display values. Otherwise it reads the current values and
        /// rewrites them from the snapshot only when they differ.
        /// </summary>
        private static void RestoreArpDisplaySnapshot(CleanupContext ctx, ArpDisplaySnapshot saved, string newDir)
        {
            if (saved == null || !saved.HasArp)
            {
                RollbackLog.Info("no pre-upgrade ARP snapshot; skip ARP restore");
                return;
            }
            ArpDisplaySnapshot cur = ReadArpDisplaySnapshot();
            string failVer = EnsureVersionDirName(newDir);
            // failToken is the failed version without its V and is searched for in DisplayVersion
            // and DisplayName. DisplayIcon, which holds a path, is searched for the V-prefixed
            // folder name. Example: newDir "2.1" gives failVer "V2.1" and failToken "2.1".
            string failToken = failVer;
            if (failToken.Length >= 2 && (failToken[0] == 'V' || failToken[0] == 'v'))
                failToken = failToken.Substring(1);
            // Null values count as "", and case is ignored.
            bool differs = !string.Equals(cur.DisplayVersion ?? "", saved.DisplayVersion ?? "", StringComparison.OrdinalIgnoreCase)
                           || !string.Equals(cur.DisplayName ?? "", saved.DisplayName ?? "", StringComparison.OrdinalIgnoreCase)
                           || !string.Equals(cur.DisplayIcon ?? "", saved.DisplayIcon ?? "", StringComparison.OrdinalIgnoreCase);
            // This second check runs only when the current values equal the snapshot. Any value
            // that still contains the failed version marks the set as different.
            if (!differs && !string.IsNullOrEmpty(failToken))
            {
                if ((!string.IsNullOrEmpty(cur.DisplayVersion)
                     && cur.DisplayVersion.IndexOf(failToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrEmpty(cur.DisplayName)
                        && cur.DisplayName.IndexOf(failToken, StringComparison.OrdinalIgnoreCase) >= 0)
                    || (!string.IsNullOrEmpty(cur.DisplayIcon) && !string.IsNullOrEmpty(failVer)
                        && cur.DisplayIcon.IndexOf(failVer, StringComparison.OrdinalIgnoreCase) >= 0))
                    differs = true;
            }
            if (!differs)
            {
                RollbackLog.Info("ARP display values already match snapshot");
                return;
            }
            // Writes back only the non-empty snapshot fields. A current value whose snapshot field
            // is empty is left as it is.
            WriteArpDisplaySnapshot(saved, ctx);
            RollbackLog.Info("restored ARP DisplayName/Icon/Version snapshot Ver=" + saved.DisplayVersion);
        }

        /// <summary>
        /// Points both uninstall command values at the installer executable in the install root. It
        /// needs that executable to exist and the uninstall key to exist already; it does not
        /// create the key. A failed verification afterwards is only logged, not counted as a
        /// failure.
        /// </summary>
        private static void RestoreArpUninstallHijack(CleanupContext ctx)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.InstallPath))
            {
                RollbackLog.Info("re-hijack ARP: skip (no install path)");
                return;
            }
            string installed = Path.Combine(ctx.InstallPath.Trim().TrimEnd('\\', '/'), "BaiyingInstaller.exe");
            if (!File.Exists(installed))
            {
                RollbackLog.Info("re-hijack ARP: BaiyingInstaller.exe missing, skip");
                return;
            }
            // The path is quoted so spaces in the install path survive, e.g. "C:\Program
            // Files\App\<installer>.exe" /uninstall.
            string cmd = "\"" + installed + "\" /uninstall";
            const string arpPath = UninstallSubKeyPrefix + ProductArpGuid;
            bool hijackOk = false;
            try
            {
                // OpenSubKey returns null when the entry is missing, which leaves hijackOk false
                // and skips verification.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(arpPath, writable: true))
                {
                    if (k != null)
                    {
                        k.SetValue("UninstallString", cmd, RegistryValueKind.String);
                        k.SetValue("QuietUninstallString", cmd, RegistryValueKind.String);
                        hijackOk = true;
                        RollbackLog.Info("re-hijack ARP: wrote UninstallString under HKCU");
                    }
                }
            }
            catch (Exception ex)
            {
                // ctx cannot be null here, because the first check returns early when it is.
                ctx.RecordFailure("registry_arp_hijack", "HKCU", ex);
                RollbackLog.Error("re-hijack ARP HKCU", ex);
            }

            if (!hijackOk)
            {
                RollbackLog.Info("re-hijack ARP: GUID key not found or write failed");
                return;
            }
            // Reads the values back through the same test used by HasDualDiskFinalizeSignals.
            if (ArpUninstallPointsToShell())
                RollbackLog.Info("re-hijack ARP: verified BaiyingInstaller");
            else
                RollbackLog.Info("re-hijack ARP: write done but verify failed");
        }

        /// <summary>
        /// Uses CreateSubKey, so unlike RestoreArpUninstallHijack it creates the uninstall key when
        /// it is missing. Empty snapshot fields are skipped, not deleted.
        /// </summary>
        private static void WriteArpDisplaySnapshot(ArpDisplaySnapshot snap, CleanupContext ctx)
        {
            if (snap == null) return;
            const string arpPath = UninstallSubKeyPrefix + ProductArpGuid;
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(arpPath))
                {
                    if (k == null) return;
                    if (!string.IsNullOrEmpty(snap.DisplayName))
                        k.SetValue("DisplayName", snap.DisplayName, RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(snap.DisplayIcon))
                        k.SetValue("DisplayIcon", snap.DisplayIcon, RegistryValueKind.String);
                    if (!string.IsNullOrEmpty(snap.DisplayVersion))
                        k.SetValue("DisplayVersion", snap.DisplayVersion, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_arp_display", "HKCU", ex);
                else
                    RollbackLog.Error("registry_arp_display HKCU", ex);
            }
        }

        /// <summary>
        /// Creates the product key if it is missing. A failure is recorded only when ctx is given;
        /// otherwise it is dropped without logging.
        /// </summary>
        private static void WriteRegistryVersionDir(string versionDir, CleanupContext ctx)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(ProductRegistrySubKey))
                {
                    if (k != null)
                        k.SetValue("VersionDir", versionDir, RegistryValueKind.String);
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_versiondir_write", "HKCU", ex);
            }
        }

        /// <summary>
        /// Removes only the VersionDir value; the key and its other values stay. Without ctx,
        /// errors are dropped.
        /// </summary>
        private static void DeleteRegistryVersionDir(CleanupContext ctx)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(ProductRegistrySubKey, writable: true))
                {
                    if (k != null && k.GetValue("VersionDir") != null)
                        k.DeleteValue("VersionDir", throwOnMissingValue: false);
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_versiondir_delete", "HKCU", ex);
            }
        }

        /// <summary>
        /// Runs full cleanup with a fixed reason and code, then makes one summary callback. Success
        /// means no failure was recorded, and the third argument is always null.
        /// </summary>
        public static void RunAll(string installPath, Action<string, bool, string> onStep)
        {
            CleanupContext ctx = RunCleanup(installPath, "RunAll", "UNKNOWN_ERROR");
            if (onStep != null)
                onStep("清理完成", ctx.FailureCount == 0, null);
        }

        /// <summary>
        /// Any file or subfolder left in the root sets InstallDirIncomplete. A root that no longer
        /// exists counts as clean. A scan error also sets the flag.
        /// </summary>
        private static void MarkInstallDirResidueIfNeeded(CleanupContext ctx)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.InstallPath)) return;
            // Trailing separators are stripped, as in the other directory checks.
            string path = ctx.InstallPath.Trim().TrimEnd('\\', '/');
            if (!Directory.Exists(path)) return;
            try
            {
                if (Directory.GetFiles(path).Length > 0 || Directory.GetDirectories(path).Length > 0)
                {
                    ctx.InstallDirIncomplete = true;
                    RollbackLog.Info("install dir still has residue after cleanup: " + path);
                }
            }
            catch (Exception ex)
            {
                ctx.InstallDirIncomplete = true;
                ctx.RecordFailure("scan_install_dir", path, ex);
            }
        }

        /// <summary>
        /// Kills each process whose name starts with the setup prefix, ignoring case. Per-process
        /// errors, such as access denied or a process that already exited, are recorded and the
        /// loop continues.
        /// </summary>
        public static void KillInstallEngines(CleanupContext ctx = null)
        {
            try
            {
                foreach (Process p in Process.GetProcesses())
                {
                    try
                    {
                        string name = p.ProcessName ?? "";
                        // ProcessName has no ".exe" extension, so the prefix is matched against
                        // the bare name.
                        if (name.StartsWith("galtavik-Setup", StringComparison.OrdinalIgnoreCase))
                        {
                            RollbackLog.Info("killing " + name + " pid=" + p.Id);
                            p.Kill();
                            // The return value of WaitForExit is ignored, so a process still
                            // running after 5000 ms is not counted as a failure.
                            p.WaitForExit(5000);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ctx != null)
                            ctx.RecordFailure("kill_engine", p.ProcessName, ex);
                        else
                            RollbackLog.Error("kill_engine", ex);
                    }
                    finally
                    {
                        // Every Process object returned by GetProcesses is disposed, whether it
                        // matched or not.
                        try { p.Dispose(); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("kill_engine", "enum", ex);
                else
                    RollbackLog.Error("kill_engine enum", ex);
            }

            // This fixed 200 ms pause runs even when no process was killed.
            System.Threading.Thread.Sleep(200);
        }

        /// <summary>
        /// Deletes both progress files, then removes the ProgramData folder only if it is now
        /// empty. These failures do not mark the install directory incomplete. Without the install
        /// progress file, LooksLikeFinalizedInstall relies on disk evidence alone.
        /// </summary>
        public static void ClearProgressJsonFiles(CleanupContext ctx = null)
        {
            TryDeleteFile(GetInstallProgressJsonPath(), ctx, installDirScoped: false);
            TryDeleteFile(GetUninstallProgressJsonPath(), ctx, installDirScoped: false);
            TryRemoveEmptyDirectory(GetProgressDir(), ctx, "programdata_galtavik");
        }

        /// <summary>
        /// Deletes the uninstall entry and both product keys under HKCU, then the autostart values.
        /// After this, ArpUninstallPointsToShell returns false, so the disk-based finalize check
        /// also returns false.
        /// </summary>
        public static void ClearPartialInstallRegistry(CleanupContext ctx = null)
        {
            TryDeleteUninstallKey(ProductArpGuid, ctx);
            TryDeleteSoftwareKey(ProductRegistrySubKey, ctx);
            TryDeleteSoftwareKey(LegacyRegistrySubKey, ctx);
            ClearAutostartRunValues(ctx);
        }

        public static void ClearAutostartRunValues(CleanupContext ctx = null)
        {
            // Each of the three value names is tried in HKCU Run, in both HKLM views, and in HKU
            // under the current SID. Every attempt is independent, so one failure does not stop
            // the rest.
            foreach (string valueName in new[] { "galtavik", "GaltaVik", "EvritraBaiying" })
            {
                TryDeleteRunValue(Registry.CurrentUser, valueName, ctx);
                TryDeleteRunValueHkLm(valueName, ctx);
                TryDeleteRunValueForCurrentUserSid(valueName, ctx);
            }
        }

        /// <summary>
        /// Reaches the current user's hive through HKEY_USERS using the SID of the process
        /// identity. Nothing is done when no SID is available.
        /// </summary>
        private static void TryDeleteRunValueForCurrentUserSid(string valueName, CleanupContext ctx)
        {
            try
            {
                string sid = null;
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    if (identity.User != null)
                        sid = identity.User.Value;
                }
                if (string.IsNullOrEmpty(sid)) return;

                // A missing Run key or value is a no-op, not a failure.
                using (RegistryKey k = Registry.Users.OpenSubKey(sid + @"\Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    if (k == null) return;
                    if (k.GetValue(valueName) != null)
                    {
                        k.DeleteValue(valueName, throwOnMissingValue: false);
                        RollbackLog.Info("deleted HKU\\" + sid + "\\Run\\" + valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_run_hku", valueName, ex);
                else
                    RollbackLog.Error("registry_run_hku " + valueName, ex);
            }
        }

        /// <summary>
        /// Returns without recording anything when ctx or the path is blank, or when the root does
        /// not exist. Every delete failure in here marks the directory incomplete so the
        /// manual-delete hint appears.
        /// </summary>
        public static void ClearPartialInstallDirectory(CleanupContext ctx)
        {
            if (ctx == null || string.IsNullOrWhiteSpace(ctx.InstallPath)) return;
            string path = ctx.InstallPath.Trim().TrimEnd('\\', '/');
            if (!Directory.Exists(path)) return;

            try
            {
                foreach (string sub in Directory.GetDirectories(path))
                {
                    string name = Path.GetFileName(sub);
                    if (string.IsNullOrEmpty(name)) continue;
                    // Version folders (V or v followed by a digit), and the galtavik folder, are
                    // deleted recursively. Other subfolders are kept, and they keep the root alive
                    // below.
                    if ((name.Length >= 2 && (name[0] == 'V' || name[0] == 'v') && char.IsDigit(name[1]))
                        || string.Equals(name, "galtavik", StringComparison.OrdinalIgnoreCase))
                    {
                        TryDeleteDirectory(sub, ctx, installDirScoped: true);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed folder listing skips all subfolder deletion, but the root files below
                // are still tried.
                ctx.InstallDirIncomplete = true;
                ctx.RecordFailure("scan_install_dir", path, ex);
            }

            // Root files are deleted one by one by name. Any other file stays and prevents the
            // root from being removed.
            TryDeleteFile(Path.Combine(path, "BaiyingInstaller.exe"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "GaltaVikLauncher.exe"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "unins000.exe"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "version.ini"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "Uninstall galtavik.exe"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "galtavik.exe"), ctx, installDirScoped: true);
            TryDeleteFile(Path.Combine(path, "offline_reasons.json"), ctx, installDirScoped: true);

            try
            {
                // Non-recursive delete of an empty root. If anything remains, the root stays, and
                // RunCleanup's residue scan flags it afterwards.
                if (Directory.Exists(path)
                    && Directory.GetFiles(path).Length == 0
                    && Directory.GetDirectories(path).Length == 0)
                {
                    Directory.Delete(path, recursive: false);
                    RollbackLog.Info("removed empty install root " + path);
                }
            }
            catch (Exception ex)
            {
                ctx.InstallDirIncomplete = true;
                ctx.RecordFailure("remove_install_root", path, ex);
            }
        }

        /// <summary>旧签名兼容（无 ctx 的记录选项）。</summary>
        public static void ClearPartialInstallDirectory(string installPath)
        {
            // Builds a new context, so the caller cannot see FailureCount or InstallDirIncomplete.
            ClearPartialInstallDirectory(new CleanupContext { InstallPath = installPath });
        }

        /// <summary>
        /// Deletes known shortcut names from the all-users and per-user desktop and Start Menu
        /// program folders, plus fixed names in two subfolders. These failures do not mark the
        /// install directory incomplete.
        /// </summary>
        public static void ClearPartialShortcuts(CleanupContext ctx = null)
        {
            string[] fileNames =
            {
                "联想百应Claw.lnk",
                "galtavik.lnk",
                "GaltaVik.lnk",
                "Uninstall galtavik.lnk"
            };

            // GetFolderPath returns "" for a folder that is not available, and the loop skips it.
            string[] roots =
            {
                Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs)
            };

            foreach (string root in roots)
            {
                if (string.IsNullOrEmpty(root)) continue;
                foreach (string fn in fileNames)
                    TryDeleteFile(Path.Combine(root, fn), ctx, installDirScoped: false);

                // Shortcuts in per-product subfolders are removed; only the galtavik folder is then
                // removed if empty, and the other subfolder is left in place.
                TryDeleteFile(Path.Combine(root, "galtavik", "galtavik.lnk"), ctx, installDirScoped: false);
                TryDeleteFile(Path.Combine(root, "galtavik", "Uninstall galtavik.lnk"), ctx, installDirScoped: false);
                TryDeleteFile(Path.Combine(root, "Evritra", "联想百应Claw.lnk"), ctx, installDirScoped: false);

                TryRemoveEmptyDirectory(Path.Combine(root, "galtavik"), ctx, "shortcut_dir");
            }
        }

        /// <summary>
        /// Removes the folder only if it exists and has no files or subfolders. category labels the
        /// failure, with a default when it is null.
        /// </summary>
        private static void TryRemoveEmptyDirectory(string path, CleanupContext ctx, string category)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path)) return;
                if (Directory.GetFiles(path).Length > 0 || Directory.GetDirectories(path).Length > 0) return;
                Directory.Delete(path, recursive: false);
                RollbackLog.Info("removed empty dir " + path);
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure(category ?? "remove_empty_dir", path, ex);
                else
                    RollbackLog.Error((category ?? "remove_empty_dir") + " " + path, ex);
            }
        }

        /// <summary>
        /// throwOnMissingSubKey: false already tolerates a missing key. The message test in the
        /// catch covers other errors whose text says the key does not exist.
        /// </summary>
        private static void TryDeleteUninstallKey(string guid, CleanupContext ctx)
        {
            string sub = UninstallSubKeyPrefix + guid;
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(sub, throwOnMissingSubKey: false);
                RollbackLog.Info("deleted ARP HKCU " + guid);
            }
            catch (Exception ex)
            {
                // Missing-key errors are neither counted nor logged.
                if (IsMissingKeyException(ex)) return;
                if (ctx != null)
                    ctx.RecordFailure("registry_arp", "HKCU\\" + sub, ex);
                else
                    RollbackLog.Error("registry_arp " + sub, ex);
            }
        }

        private static void TryDeleteSoftwareKey(string subKey, CleanupContext ctx)
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(subKey, throwOnMissingSubKey: false);
                RollbackLog.Info("deleted HKCU " + subKey);
            }
            catch (Exception ex)
            {
                if (IsMissingKeyException(ex)) return;
                if (ctx != null)
                    ctx.RecordFailure("registry_software", "HKCU\\" + subKey, ex);
                else
                    RollbackLog.Error("registry_software " + subKey, ex);
            }
        }

        /// <summary>
        /// Decides by message text, looking for English or Chinese fragments, so whether it works
        /// depends on the language of the system messages.
        /// </summary>
        private static bool IsMissingKeyException(Exception ex)
        {
            if (ex == null) return false;
            string m = ex.Message ?? "";
            return m.IndexOf("not exist", StringComparison.OrdinalIgnoreCase) >= 0
                   || m.IndexOf("找不到", StringComparison.Ordinal) >= 0
                   || m.IndexOf("不存在", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Deletes one value from the hive's Run key if it is present. A missing key or value is a
        /// no-op. hive.Name, such as HKEY_CURRENT_USER, appears in the log.
        /// </summary>
        private static void TryDeleteRunValue(RegistryKey hive, string valueName, CleanupContext ctx)
        {
            try
            {
                using (RegistryKey k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    if (k == null) return;
                    if (k.GetValue(valueName) != null)
                    {
                        k.DeleteValue(valueName, throwOnMissingValue: false);
                        RollbackLog.Info("deleted Run\\" + valueName + " under " + hive.Name);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_run", hive.Name + "\\" + valueName, ex);
                else
                    RollbackLog.Error("registry_run " + valueName, ex);
            }
        }

        /// <summary>
        /// Each view is tried on its own, so a failure in the 64-bit view does not skip the 32-bit
        /// one.
        /// </summary>
        private static void TryDeleteRunValueHkLm(string valueName, CleanupContext ctx)
        {
            TryDeleteRunValueUnderView(RegistryView.Registry64, valueName, ctx);
            TryDeleteRunValueUnderView(RegistryView.Registry32, valueName, ctx);
        }

        private static void TryDeleteRunValueUnderView(RegistryView view, string valueName, CleanupContext ctx)
        {
            try
            {
                // OpenBaseKey with an explicit view selects the 64-bit or 32-bit registry view
                // regardless of this process's bitness.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view))
                using (RegistryKey k = baseKey.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", writable: true))
                {
                    if (k == null) return;
                    if (k.GetValue(valueName) != null)
                    {
                        k.DeleteValue(valueName, throwOnMissingValue: false);
                        RollbackLog.Info("deleted HKLM" + view + " Run\\" + valueName);
                    }
                }
            }
            catch (Exception ex)
            {
                if (ctx != null)
                    ctx.RecordFailure("registry_run_hklm", view + "\\" + valueName, ex);
                else
                    RollbackLog.Error("registry_run_hklm " + valueName, ex);
            }
        }

        /// <summary>
        /// A file that does not exist is a no-op. installDirScoped decides whether a failure also
        /// flags residue, so shortcut and ProgramData failures never trigger the manual-delete
        /// hint.
        /// </summary>
        private static void TryDeleteFile(string path, CleanupContext ctx, bool installDirScoped)
        {
            try
            {
                if (!File.Exists(path)) return;
                File.Delete(path);
                RollbackLog.Info("deleted file " + path);
            }
            catch (Exception ex)
            {
                if (installDirScoped && ctx != null)
                    ctx.InstallDirIncomplete = true;
                if (ctx != null)
                    ctx.RecordFailure("delete_file", path, ex);
                else
                    RollbackLog.Error("delete_file " + path, ex);
            }
        }

        /// <summary>
        /// Recursive delete. When a file is locked, part of the tree can remain, and the failure
        /// flags residue when installDirScoped is true.
        /// </summary>
        private static void TryDeleteDirectory(string path, CleanupContext ctx, bool installDirScoped)
        {
            try
            {
                if (!Directory.Exists(path)) return;
                Directory.Delete(path, recursive: true);
                RollbackLog.Info("deleted dir " + path);
            }
            catch (Exception ex)
            {
                if (installDirScoped && ctx != null)
                    ctx.InstallDirIncomplete = true;
                if (ctx != null)
                    ctx.RecordFailure("delete_dir", path, ex);
                else
                    RollbackLog.Error("delete_dir " + path, ex);
            }
        }

        /// <summary>单条清理步骤（便于异步推进 + 进度文案）。</summary>
        public sealed class CleanupStep
        {
            /// <summary>
            /// Identifier written to the step log lines, e.g. "kill_engine".
            /// </summary>
            public string Name { get; set; }
            /// <summary>
            /// User-facing Chinese text handed to the progress callback. RunCleanup also logs it.
            /// </summary>
            public string StatusText { get; set; }
            /// <summary>
            /// Receives the shared context. If it throws, the runner records one failure for the
            /// step and moves on.
            /// </summary>
            public Action<CleanupContext> Action { get; set; }
        }

        /// <summary>清理过程上下文：记录失败次数与安装目录残留。</summary>
        public sealed class CleanupContext
        {
            /// <summary>
            /// Stored as given. Every user of it trims the value and strips trailing separators
            /// itself.
            /// </summary>
            public string InstallPath { get; set; }

            /// <summary>任何子步骤失败都会递增（含逐文件删除失败）；不等于「必写到回滚页」。</summary>
            public int FailureCount { get; private set; }

            /// <summary>
            /// 仅安装/升级目录（含 V*、主程序、卸载器等）中仍有残留时为 true；
            /// 用于决定是否展示「请手动删除安装目录」。
            /// </summary>
            public bool InstallDirIncomplete { get; set; }

            /// <summary>
            /// Increments the count before logging, so the failure is counted even if the log call
            /// throws.
            /// </summary>
            public void RecordFailure(string category, string target, int errorCode, string message)
            {
                FailureCount++;
                RollbackLog.Error(category + " failed target=" + target
                                  + " errorCode=" + errorCode + " message=" + message);
            }

            /// <summary>
            /// The error code comes from RollbackLog.GetErrorCode. A null exception gives an empty
            /// message.
            /// </summary>
            public void RecordFailure(string category, string target, Exception ex)
            {
                RecordFailure(category, target, RollbackLog.GetErrorCode(ex), ex != null ? ex.Message : "");
            }
        }

        /// <summary>
        /// Holds values read by ReadArpDisplaySnapshot. It is used both for the pre-upgrade copy
        /// and for the current values compared with it in RestoreArpDisplaySnapshot.
        /// </summary>
        public sealed class ArpDisplaySnapshot
        {
            /// <summary>
            /// Comes from the product key, not the uninstall entry, and is not part of HasArp.
            /// </summary>
            public string VersionDir { get; set; }
            public string DisplayName { get; set; }
            public string DisplayIcon { get; set; }
            public string DisplayVersion { get; set; }

            /// <summary>
            /// True when there is a VersionDir or any display value. RunUpgradeCleanup uses it only
            /// to decide whether to log the snapshot.
            /// </summary>
            public bool HasAny
            {
                get { return !string.IsNullOrEmpty(VersionDir) || HasArp; }
            }

            /// <summary>
            /// True when any display field is non-empty. The ARP display restore is skipped when
            /// this is false.
            /// </summary>
            public bool HasArp
            {
                get
                {
                    return !string.IsNullOrEmpty(DisplayName)
                           || !string.IsNullOrEmpty(DisplayIcon)
                           || !string.IsNullOrEmpty(DisplayVersion);
                }
            }
        }
    }
}
