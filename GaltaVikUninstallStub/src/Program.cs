/*
 * Finds the folder holding the running executable, checks that the installer wizard is there, and
 * starts it with the uninstall switch without waiting for it to finish. Main drives these steps,
 * ResolveInstallRoot supplies the folder, and Fail shows each problem in an error message box. The
 * exit code tells the cases apart: 0 launched, 1 exception, 2 no folder, 3 no wizard.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace GaltaVikUninstallStub
{
    internal static class Program
    {
        private const string WizardExeName = "BaiyingInstaller.exe";
        private const string UninstallArg  = "/uninstall";

        [DllImport("user32.dll", EntryPoint = "MessageBox", CharSet = CharSet.Unicode)]
        private static extern int MessageBox(IntPtr hWnd, string text, string caption, uint type);

        [STAThread]
        private static int Main()
        {
            try
            {
                string root = ResolveInstallRoot();
                // The existence check also catches a resolved path that no longer exists on disk.
                if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
                {
                    Fail("无法定位安装目录。");
                    return 2;
                }

                string wizardPath = Path.Combine(root, WizardExeName);
                if (!File.Exists(wizardPath))
                {
                    Fail("找不到卸载向导：\n" + wizardPath);
                    return 3;
                }

                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = wizardPath;
                psi.Arguments = UninstallArg;
                psi.WorkingDirectory = root;
                // Main never waits on the started process, so it returns 0 as soon as the wizard
                // launches.
                psi.UseShellExecute = true;
                Process.Start(psi);
                return 0;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                return 1;
            }
        }

        private static string ResolveInstallRoot()
        {
            try
            {
                // Location can be empty, for example for an assembly loaded from bytes, which is
                // why the base-directory fallback follows.
                string self = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(self))
                {
                    string dir = Path.GetDirectoryName(self);
                    if (!string.IsNullOrEmpty(dir)) return dir;
                }
            }
            catch { }
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir)) return null;
            // BaseDirectory usually ends with a separator, so trimming turns C:\App\ into C:\App,
            // the same form Path.GetDirectoryName returns.
            return baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static void Fail(string message)
        {
            // Type 0x10 alone gives only an OK button, and the null check keeps the native call
            // from receiving null text.
            MessageBox(IntPtr.Zero, message ?? string.Empty, "百应Claw", 0x10 /* MB_ICONERROR */);
        }
    }
}
