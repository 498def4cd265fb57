using System.IO;
using Xunit;

namespace Program.Tests
{
    public class UninstallStubTests
    {
        private static string PlaceStub()
        {
            string root = TestSupport.NewTempDir();
            string stub = Path.Combine(root, "GaltaVikUninstallStub.exe");
            // The stub looks for the wizard in its own folder, so it is copied into a fresh one.
            File.Copy(Path.Combine(TestSupport.OutputDir, "GaltaVikUninstallStub.exe"), stub);
            return stub;
        }

        [Fact]
        public void Stub_StartsWizardBesideItWithUninstall()
        {
            string stub = PlaceStub();
            string root = Path.GetDirectoryName(stub);
            string wizard = Path.Combine(root, "BaiyingInstaller.exe");
            TestSupport.PlaceRecorder(wizard);

            string stderr;
            Assert.Equal(0, TestSupport.RunMono(stub, new string[0], out stderr));

            // The wizard starts in the stub's folder with /uninstall as its only argument.
            Assert.Equal(new[] { root, root, "/uninstall" }, TestSupport.WaitForRecord(wizard));
        }

        [Fact]
        public void Stub_WithoutWizard_ShowsMessageAndExits3()
        {
            string stub = PlaceStub();

            string stderr;
            // Exit code 3 means no wizard was found beside the stub. The message on stderr names
            // the expected wizard path.
            Assert.Equal(3, TestSupport.RunMono(stub, new string[0], out stderr));

            Assert.Contains("[百应Claw] 找不到卸载向导", stderr);
            Assert.Contains(Path.Combine(Path.GetDirectoryName(stub), "BaiyingInstaller.exe"), stderr);
        }
    }
}
