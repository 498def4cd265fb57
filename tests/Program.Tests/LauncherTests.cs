using System.IO;
using System.Linq;
using GaltaVikLauncher;
using Xunit;

namespace Program.Tests
{
    public class LauncherTests
    {
        /// <summary>
        /// The launcher is copied into each root. It finds version folders beside itself, while
        /// RunMono runs it from the temp folder.
        /// </summary>
        private static readonly string LauncherExe =
            Path.Combine(TestSupport.OutputDir, "GaltaVikLauncher.exe");

        /// <summary>An install root holding the launcher and a galtavik.exe stand-in in each named folder.</summary>
        private static string NewInstallRoot(params string[] versionDirs)
        {
            string root = TestSupport.NewTempDir();
            File.Copy(LauncherExe, Path.Combine(root, "GaltaVikLauncher.exe"));
            foreach (string dir in versionDirs)
                TestSupport.PlaceRecorder(Path.Combine(root, dir, "galtavik.exe"));
            return root;
        }

        private static string[] Launch(string root, params string[] args)
        {
            string stderr;
            int exitCode = TestSupport.RunMono(Path.Combine(root, "GaltaVikLauncher.exe"), args, out stderr);
            Assert.True(exitCode == 0, "launcher exit " + exitCode + ": " + stderr);
            return args;
        }

        [Fact]
        public void Start_RunsPendingVersionWithArgumentsIntact()
        {
            string root = NewInstallRoot("V1", "V2");
            // Pending wins over Current, and the spaces around V2 are trimmed.
            File.WriteAllText(Path.Combine(root, "version.ini"), "[Version]\nCurrent=V1\nPending= V2 \n");

            // An argument without spaces or quotes is passed bare, and Mono's splitter (unlike
            // Windows) would read a backslash in it as an escape, so these all need quoting.
            string[] args = Launch(root, "open file", "say \"hi\"", @"C:\my dir\", "");

            string[] record = TestSupport.WaitForRecord(Path.Combine(root, "V2", "galtavik.exe"));
            Assert.Equal(Path.Combine(root, "V2"), record[0]);
            Assert.Equal(Path.Combine(root, "V2"), record[1]);
            // Spaces, quotes, a trailing backslash and an empty argument all arrive unchanged.
            Assert.Equal(args, record.Skip(2).ToArray());
        }

        [Fact]
        public void Start_WithoutVersionIni_RunsNewestVersionFolder()
        {
            // V10 beats V9 by number, where ordinal order would pick V9. Vx is ignored, and V11 is
            // skipped because it holds no galtavik.exe.
            string root = NewInstallRoot("V9", "V10", "Vx");
            Directory.CreateDirectory(Path.Combine(root, "V11"));

            Launch(root);

            Assert.Equal(Path.Combine(root, "V10"), TestSupport.WaitForRecord(Path.Combine(root, "V10", "galtavik.exe"))[0]);
            Assert.False(File.Exists(Path.Combine(root, "V9", "galtavik.exe.txt")));
        }

        [Fact]
        public void Rollback_SwapsVersionsSavesIniAndStartsRestoredVersion()
        {
            string root = NewInstallRoot("V1", "V2", "V3");
            File.WriteAllText(Path.Combine(root, "version.ini"),
                "[Version]\nCurrent=V2\nPrevious=V1\nPending=V3\n");

            // --ROLLBACK may sit anywhere. It is removed, and the other arguments keep their
            // order.
            Launch(root, "first", "--ROLLBACK", "last");

            string[] record = TestSupport.WaitForRecord(Path.Combine(root, "V1", "galtavik.exe"));
            Assert.Equal(new[] { "first", "last" }, record.Skip(2).ToArray());
            VersionIni ini = VersionIni.LoadOrNull(root);
            Assert.Equal("V1", ini.Current);
            Assert.Equal("V2", ini.Previous);
            // Rollback moves the old Current to Previous, clears Pending and stamps UpdatedAt.
            Assert.Equal("", ini.Pending);
            Assert.Equal(Path.Combine(root, "V1"), ini.CurrentVersionDir);
            Assert.NotEqual("", ini.UpdatedAt);
        }
    }
}
