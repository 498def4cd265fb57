using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BrateRa.DataModel;
using BrateRa.Models;
using BrateRa.Tracking;
using BrateRa.Utils;
using Microsoft.Win32;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Every test here touches the product's registry key, its progress file or both. Dispose
    /// clears them after each test.
    /// </summary>
    public class InstallWizardTests : IDisposable
    {
        /// <summary>
        /// The product's per-user Uninstall entry, keyed by its GUID.
        /// </summary>
        private const string ArpKey =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallFailureCleanup.ProductArpGuid;

        public void Dispose()
        {
            // Leaves no progress file or product keys behind for the next test.
            InstallFailureCleanup.ClearProgressJsonFiles();
            InstallFailureCleanup.ClearPartialInstallRegistry();
        }

        private static void WriteProgressJson(string json)
        {
            // WriteAllText does not create missing folders, so the progress folder is made first.
            Directory.CreateDirectory(InstallFailureCleanup.GetProgressDir());
            File.WriteAllText(InstallFailureCleanup.GetInstallProgressJsonPath(), json);
        }

        private static void SetVersionDir(string versionDir)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(InstallFailureCleanup.ProductRegistrySubKey))
                key.SetValue("VersionDir", versionDir);
        }

        private static string ReadVersionDir()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(InstallFailureCleanup.ProductRegistrySubKey))
                return key.GetValue("VersionDir") as string;
        }

        /// <summary>A finalized install on disk: ARP pointing at the wizard, version.ini and the product exe.</summary>
        private static string NewFinalizedRoot()
        {
            string root = TestSupport.NewTempDir();
            Directory.CreateDirectory(Path.Combine(root, "V1"));
            // An empty file is enough, because these tests only need it to exist.
            File.WriteAllText(Path.Combine(root, "V1", "galtavik.exe"), "");
            File.WriteAllText(Path.Combine(root, "version.ini"), "[Version]\r\nCurrent=V1\r\n");
            using (var key = Registry.CurrentUser.CreateSubKey(ArpKey))
                key.SetValue("UninstallString", "\"" + Path.Combine(root, "BaiyingInstaller.exe") + "\" /uninstall");
            return root;
        }

        [Fact]
        public void InstallerConfig_ParsesArgumentsJoinedAsAppDoes()
        {
            // The app gets this JSON as command-line arguments, split at each space. Rejoining
            // with single spaces must restore it, including the space inside "My Apps".
            string[] args = "{\"Owner\":197372,\"InnoPID\":4242,\"InstallPath\":\"D:\\\\My Apps\",\"SpaceNeeded\":1572864000,\"Upgrade\":true,\"IsInstalled\":\"1\"}"
                .Split(' ');

            InstallerConfig config = JsonParser.ParseJson<InstallerConfig>(string.Join(" ", args));

            Assert.Equal(197372L, config.Owner);
            Assert.Equal(4242, config.InnoPID);
            // The JSON holds an escaped backslash pair, which decodes to the single backslash
            // here.
            Assert.Equal(@"D:\My Apps", config.InstallPath);
            Assert.Equal(1572864000L, config.SpaceNeeded);
            Assert.True(config.Upgrade);
            // IsInstalled arrives as the string "1", so it is turned into an Int32 before the
            // Boolean.
            Assert.True(Convert.ToBoolean(Convert.ToInt32(config.IsInstalled)));
        }

        [Fact]
        public void DiskSpace_ReportsFreeBytesOfThePathsDriveAndItsLabel()
        {
            string path = Path.Combine(TestSupport.NewTempDir(), "galtavik");
            ulong free = DiskSpaceHelper.GetSpaceLeft(path);
            Assert.True(free > 0);

            string label = DiskSpaceHelper.GetFormattedFreeSpace(path);
            const double GB = 1024.0 * 1024 * 1024;
            // At least 1 GiB is shown as GB with a dot decimal, since it must parse with the
            // invariant culture. Rounding is allowed for by the ±0.1 range.
            if (free >= GB)
                Assert.InRange(double.Parse(label.Replace(" GB", ""), CultureInfo.InvariantCulture), free / GB - 0.1, free / GB + 0.1);
            else
                Assert.Equal(free / (1024 * 1024) + " MB", label);
        }

        [Fact]
        public void ProgressJsonFile_ReadsWhileTheShellWritesIt()
        {
            string path = Path.Combine(TestSupport.NewTempDir(), "install-progress.json");
            string text;
            // An empty path and a missing file both give false rather than throwing.
            Assert.False(ProgressJsonFile.TryReadText("", out text));
            Assert.False(ProgressJsonFile.TryReadText(path, out text));

            // The writer keeps the file open with ReadWrite and Delete sharing while the read
            // happens, so the reader must open it without asking for exclusive access.
            using (var writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete)))
            {
                writer.Write("{\"percent\":42,\"phase\":\"安装\"}");
                // StreamWriter buffers, so the text only reaches the file after Flush.
                writer.Flush();

                Assert.True(ProgressJsonFile.TryReadText(path, out text));
                Assert.Equal("{\"percent\":42,\"phase\":\"安装\"}", text);
            }
        }

        [Fact]
        public void RunCleanup_RemovesInstallFilesAndFlagsWhatRemains()
        {
            string root = TestSupport.NewTempDir();
            Directory.CreateDirectory(Path.Combine(root, "V1", "bin"));
            Directory.CreateDirectory(Path.Combine(root, "Data"));
            Directory.CreateDirectory(Path.Combine(root, "Videos"));
            foreach (string name in new[] { "BaiyingInstaller.exe", "GaltaVikLauncher.exe", "version.ini", "galtavik.exe" })
                File.WriteAllText(Path.Combine(root, name), "");
            // notes.txt, Data and Videos are not install files and must survive the cleanup.
            File.WriteAllText(Path.Combine(root, "notes.txt"), "user file");
            SetVersionDir("V1");
            int steps = 0;

            InstallFailureCleanup.CleanupContext ctx =
                InstallFailureCleanup.RunCleanup(root, "安装超时", "INSTALL_TIMEOUT", (step, index, total) => steps++);

            // One progress callback per cleanup step, five in all.
            Assert.Equal(5, steps);
            // Ordinal order puts "Data" and "Videos" before "notes.txt", because upper case sorts
            // before lower case.
            Assert.Equal(new[] { "Data", "Videos", "notes.txt" },
                Directory.GetFileSystemEntries(root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            // The product key is removed whole, not just its VersionDir value.
            Assert.Null(Registry.CurrentUser.OpenSubKey(InstallFailureCleanup.ProductRegistrySubKey));
            // Anything left in the root marks the folder incomplete, and the hint then names the
            // root for manual deletion.
            Assert.True(ctx.InstallDirIncomplete);
            Assert.Equal("安装超时。部分文件可能仍被占用，清理未彻底。请手动删除安装目录：" + root,
                InstallFailureCleanup.AppendManualCleanupHint("安装超时。", ctx));
            string log = File.ReadAllText(RollbackLog.GetLogFilePath());
            Assert.Contains("code=INSTALL_TIMEOUT installPath=" + root, log);
            Assert.Contains("installDirIncomplete=True", log);

            // A root that holds only what the install writes is removed whole.
            string clean = TestSupport.NewTempDir();
            Directory.CreateDirectory(Path.Combine(clean, "V2"));
            File.WriteAllText(Path.Combine(clean, "unins000.exe"), "");
            // The progress callback may be left out.
            ctx = InstallFailureCleanup.RunCleanup(clean, "x", "UNKNOWN_ERROR");
            Assert.False(Directory.Exists(clean));
            Assert.False(ctx.InstallDirIncomplete);
            // With nothing left behind, the message comes back unchanged.
            Assert.Equal("安装超时", InstallFailureCleanup.AppendManualCleanupHint("安装超时", ctx));
        }

        [Fact]
        public void RunUpgradeCleanup_DeletesNewVersionAndRestoresMarkers()
        {
            string root = NewFinalizedRoot();
            SetVersionDir("V1");
            // Taken when 立即安装 starts the upgrade, before the shell moves the markers on.
            InstallFailureCleanup.ArpDisplaySnapshot snapshot = InstallFailureCleanup.ReadArpDisplaySnapshot();
            Directory.CreateDirectory(Path.Combine(root, "V2"));
            File.WriteAllText(Path.Combine(root, "V2", "galtavik.exe"), "");
            // This is the state mid-upgrade: Pending names V2 while Current still names V1.
            File.WriteAllText(Path.Combine(root, "version.ini"), "[Version]\r\nCurrent=V1\r\nPrevious=V0\r\nPending=V2\r\n");
            SetVersionDir("V2");

            InstallFailureCleanup.CleanupContext ctx =
                InstallFailureCleanup.RunUpgradeCleanup(root, "升级失败", "FILE_WRITE_FAILED", null, snapshot);

            Assert.False(Directory.Exists(Path.Combine(root, "V2")));
            Assert.True(File.Exists(Path.Combine(root, "V1", "galtavik.exe")));
            // Only Pending is cleared. Current and Previous stay, and only the V2 folder is
            // deleted.
            Assert.Equal(new[] { "[Version]", "Current=V1", "Previous=V0", "Pending=" },
                File.ReadAllLines(Path.Combine(root, "version.ini")));
            // VersionDir goes back to V1 although it was set to V2 before the cleanup.
            Assert.Equal("V1", ReadVersionDir());
            Assert.False(ctx.InstallDirIncomplete);

            // The shell had already moved Current and VersionDir on to V2 and cleared Pending.
            Directory.CreateDirectory(Path.Combine(root, "V2"));
            File.WriteAllText(Path.Combine(root, "version.ini"), "[Version]\r\nCurrent=V2\r\nPending=\r\n");
            SetVersionDir("V2");
            InstallFailureCleanup.RunUpgradeCleanup(root, "升级失败", "FILE_WRITE_FAILED", null, snapshot);
            Assert.False(Directory.Exists(Path.Combine(root, "V2")));
            Assert.True(File.Exists(Path.Combine(root, "V1", "galtavik.exe")));
            // Current is rewritten in place, and no Previous line is added.
            Assert.Equal(new[] { "[Version]", "Current=V1", "Pending=" }, File.ReadAllLines(Path.Combine(root, "version.ini")));
            Assert.Equal("V1", ReadVersionDir());
        }

        [Fact]
        public void LooksLikeFinalizedInstall_WeighsProgressFileAgainstDiskSignals()
        {
            string root = NewFinalizedRoot();
            string empty = TestSupport.NewTempDir();

            // With no progress file, the files on disk decide.
            Assert.True(InstallFailureCleanup.LooksLikeFinalizedInstall(root));

            WriteProgressJson("{\"percent\":60,\"phase\":\"unpack_openclaw\"}");
            // A progress file in a mid-install phase overrides the disk signals.
            Assert.False(InstallFailureCleanup.LooksLikeFinalizedInstall(root));

            WriteProgressJson("{\"percent\":99, \"phase\": \"failed\"}");
            // A failed phase sends the decision back to the disk, so the root passes and the empty
            // folder does not. Spaces inside the JSON are tolerated.
            Assert.True(InstallFailureCleanup.LooksLikeFinalizedInstall(root));
            Assert.False(InstallFailureCleanup.LooksLikeFinalizedInstall(empty));

            WriteProgressJson("{\"percent\":100,\"phase\":\"shell_done\"}");
            // 100 percent with phase shell_done counts as finalized even for an empty folder.
            Assert.True(InstallFailureCleanup.LooksLikeFinalizedInstall(empty));
        }

        [Fact]
        public void FailureText_MapsCodeInOrderAndDescribesIt()
        {
            // A registry failure named in the detail outranks a "failed" phase.
            Assert.Equal("REGISTRY_WRITE_FAILED", InstallFailureCleanup.MapErrorCode("failed", "registry write failed"));
            // The unpack_openclaw phase outranks the word timeout in the detail.
            Assert.Equal("OPENCLAW_UNPACK_FAILED", InstallFailureCleanup.MapErrorCode("unpack_openclaw", "timeout"));
            // A timed-out setup extract maps to ENGINE_START_FAILED, ahead of the general timeout
            // rule.
            Assert.Equal("ENGINE_START_FAILED", InstallFailureCleanup.MapErrorCode("error", "extract setup timed out"));
            Assert.Equal("INSTALL_TIMEOUT", InstallFailureCleanup.MapErrorCode("error", "file copy timed out"));
            Assert.Equal("FILE_WRITE_FAILED", InstallFailureCleanup.MapErrorCode("failed", "磁盘写入失败"));
            // A null phase is allowed, and the detail alone decides.
            Assert.Equal("INNO_EXITED", InstallFailureCleanup.MapErrorCode(null, "安装程序意外退出"));
            Assert.Equal("UNKNOWN_ERROR", InstallFailureCleanup.MapErrorCode(null, null));

            // The detail is trimmed and appended after the code's text with a full-width colon.
            Assert.Equal("安装超时：下载中断", InstallFailureCleanup.MapErrorDescription("INSTALL_TIMEOUT", " 下载中断 "));
            // For FILE_WRITE_FAILED this detail comes back unchanged, with no prefix added.
            Assert.Equal("文件写入失败（E:）", InstallFailureCleanup.MapErrorDescription("FILE_WRITE_FAILED", "文件写入失败（E:）"));
            // A detail of only whitespace counts as empty, which leaves the code's fixed text.
            Assert.Equal("本机已安装，无法重复安装", InstallFailureCleanup.MapErrorDescription("ALREADY_INSTALLED", " "));
            Assert.Equal("未知错误", InstallFailureCleanup.MapErrorDescription("SOMETHING", null));
        }

        [Fact]
        public void TrackingEvent_AppendsOneJsonLineWithItsRemark()
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GaltaVik", "BrateRa", "tracking.log");
            // The log is shared across runs, so only the line this test adds is checked.
            int before = File.Exists(file) ? File.ReadAllLines(file).Length : 0;

            TrackingEventWriter.WriteInstallEvent("", "claw_install_fail", "安装失败", "", "", "event",
                EnumTrackingRemarks.InstallFailedReason, "磁盘剩余空间不够或磁盘不存在！");

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(before + 1, lines.Length);
            string line = lines.Last();
            Assert.Contains("\"eventCode\":\"claw_install_fail\"", line);
            Assert.Contains("\"eventType\":\"event\"", line);
            // The remark passed as InstallFailedReason is written under Key "7".
            Assert.Contains("{\"Key\":\"7\",\"Value\":\"磁盘剩余空间不够或磁盘不存在！\"}", line);
            // Key "0" carries the assembly version, although the call never passes it.
            Assert.Contains("{\"Key\":\"0\",\"Value\":\"" + typeof(TrackingEventWriter).Assembly.GetName().Version + "\"}", line);
        }
    }
}
