using System.IO;
using GaltaVikLauncher;
using Xunit;

namespace Program.Tests
{
    public class VersionIniTests
    {
        private static string NewRoot(params string[] versionDirs)
        {
            string root = TestSupport.NewTempDir();
            foreach (string dir in versionDirs)
            {
                Directory.CreateDirectory(Path.Combine(root, dir));
                File.WriteAllText(Path.Combine(root, dir, "galtavik.exe"), "");
            }
            return root;
        }

        [Fact]
        public void LoadOrNull_ReadsOnlyTheVersionSection()
        {
            string root = NewRoot();
            // Without version.ini the result is null, not empty values.
            Assert.Null(VersionIni.LoadOrNull(root));

            // Only the [Version] section is read, with section and key names matched
            // case-insensitively. Lines before it, comments, lines without "=" and empty keys are
            // ignored, keys and values are trimmed, a later duplicate wins, and [Other] ends the
            // section.
            File.WriteAllText(Path.Combine(root, "version.ini"), string.Join("\n",
                "Current=VOutside",
                "[version]",
                "; Current=VComment",
                "# Previous=VComment",
                "current = V1",
                "no equals sign",
                "=VNoKey",
                "CURRENT=V2",
                "Previous=V0",
                "[Other]",
                "Pending=VOther"));

            VersionIni ini = VersionIni.LoadOrNull(root);
            Assert.Equal("V2", ini.Current);
            Assert.Equal("V0", ini.Previous);
            // A missing key reads as "", not null.
            Assert.Equal("", ini.Pending);
        }

        [Fact]
        public void ResolveLaunchVersionDir_FallsBackFromInvalidPendingToCurrentOnly()
        {
            string root = NewRoot("V1", "V5");
            string ini = Path.Combine(root, "version.ini");

            // A Pending folder that does not exist falls back to Current.
            File.WriteAllText(ini, "[Version]\nCurrent=V1\nPending=V4\n");
            Assert.Equal("V1", VersionIni.ResolveLaunchVersionDir(root));

            File.WriteAllText(ini, "[Version]\nCurrent=V1\nPending=  \n");
            Assert.Equal("V1", VersionIni.ResolveLaunchVersionDir(root));

            // With a version.ini whose entries are all invalid, the folders are not scanned.
            File.WriteAllText(ini, "[Version]\nCurrent=V3\n");
            Assert.Null(VersionIni.ResolveLaunchVersionDir(root));

            File.Delete(ini);
            // Without version.ini, the highest-numbered folder with an executable is chosen.
            Assert.Equal("V5", VersionIni.ResolveLaunchVersionDir(root));
        }

        [Fact]
        public void TryRollback_RefusesPreviousWithoutExecutable()
        {
            string root = NewRoot("V2");
            string path = Path.Combine(root, "version.ini");
            File.WriteAllText(path, "[Version]\nCurrent=V2\nPrevious=V1\nPending=V3\n");
            // V1 exists but has no galtavik.exe, so rollback must refuse. It leaves memory and the
            // file byte-for-byte untouched.
            Directory.CreateDirectory(Path.Combine(root, "V1"));

            VersionIni ini = VersionIni.LoadOrNull(root);
            Assert.False(ini.TryRollback(root));
            Assert.Equal("V2", ini.Current);
            Assert.Equal("V1", ini.Previous);
            Assert.Equal("V3", ini.Pending);
            Assert.Equal("[Version]\nCurrent=V2\nPrevious=V1\nPending=V3\n", File.ReadAllText(path));
        }

        [Fact]
        public void Save_ThenLoadOrNull_RoundTripsWithCurrentVersionDir()
        {
            string root = NewRoot();
            // Current is trimmed on save. CurrentVersionDir is not saved as given but derived from
            // root and Current on load.
            var ini = new VersionIni { Current = " V7 ", Previous = "V6", Pending = "V8", CurrentVersionDir = "stale" };

            Assert.True(ini.TrySave(root));

            VersionIni loaded = VersionIni.LoadOrNull(root);
            Assert.Equal("V7", loaded.Current);
            Assert.Equal("V6", loaded.Previous);
            Assert.Equal("V8", loaded.Pending);
            Assert.Equal(Path.Combine(root, "V7"), loaded.CurrentVersionDir);
            // TrySave stamps UpdatedAt, and the stamp survives the round trip.
            Assert.Equal(ini.UpdatedAt, loaded.UpdatedAt);
        }
    }
}
