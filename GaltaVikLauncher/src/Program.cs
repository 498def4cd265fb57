/*
 * Launches galtavik.exe from a version folder under the directory this launcher runs from,
 * optionally rolling back first. Main sets up WinForms rendering and turns any unhandled exception
 * into an error box and exit code 1. Run finds the install root and strips --rollback from the
 * arguments. On rollback it loads, swaps and rewrites version.ini through VersionIni, then asks
 * VersionIni which folder to launch. The remaining arguments are rebuilt into one command line by
 * QuoteArgs, and the child process is started without waiting; each failure shows a message
 * through Fail and returns its own exit code from 2 to 6.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GaltaVikLauncher
{
    internal static class Program
    {
        /// <summary>
        /// Matched case-insensitively; every occurrence is removed before the remaining arguments
        /// are passed on.
        /// </summary>
        private const string RollbackFlag = "--rollback";

        /// <summary>
        /// WinForms message boxes need a single-threaded apartment on the main thread.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            Application.EnableVisualStyles();
            // Both calls must come before any window is created, which is why they precede Run and
            // every MessageBox.
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                // A null args array is treated as no arguments so Run can enumerate it without
                // checks.
                return Run(args ?? new string[0]);
            }
            catch (Exception ex)
            {
                // Exceptions without their own exit code, including one thrown by Process.Start or
                // by VersionIni, end here with exit code 1.
                MessageBox.Show(
                    "GaltaVikLauncher failed:\n" + ex.Message,
                    "GaltaVikLauncher",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                return 1;
            }
        }

        /// <summary>
        /// Prefers the folder of the executing assembly; if that location is empty or the lookup
        /// throws, it falls back to the app domain base directory with its trailing separator
        /// trimmed, and returns null when both are empty.
        /// </summary>
        private static string ResolveInstallRoot()
        {
            try
            {
                string location = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(location))
                {
                    string dir = Path.GetDirectoryName(location);
                    if (!string.IsNullOrEmpty(dir))
                    {
                        return dir;
                    }
                }
            }
            catch
            {
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (string.IsNullOrEmpty(baseDir))
            {
                return null;
            }

            return baseDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static int Run(string[] args)
        {
            string installRoot = ResolveInstallRoot();
            // Everything after this is resolved relative to the install root, so a missing root
            // stops the launch.
            if (string.IsNullOrEmpty(installRoot) || !Directory.Exists(installRoot))
            {
                Fail("Cannot resolve InstallRoot.");
                return 2;
            }

            bool rollback = args.Any(a => string.Equals(a, RollbackFlag, StringComparison.OrdinalIgnoreCase));
            // Order of the remaining arguments is kept, e.g. a --ROLLBACK b gives rollback true
            // and userArgs [a, b].
            string[] userArgs = args.Where(a => !string.Equals(a, RollbackFlag, StringComparison.OrdinalIgnoreCase)).ToArray();

            if (rollback)
            {
                var ini = VersionIni.LoadOrNull(installRoot);
                if (ini == null)
                {
                    Fail("version.ini missing; cannot rollback.");
                    return 3;
                }

                if (!ini.TryRollback(installRoot))
                {
                    Fail("Rollback failed: Previous version directory is missing or invalid.");
                    return 4;
                }

                // The save is required, not just the in-memory change: ResolveLaunchVersionDir
                // reloads version.ini from disk, so without it the launch would still use the old
                // Pending or Current.
                if (!ini.TrySave(installRoot))
                {
                    Fail("Rollback applied in memory but failed to write version.ini.");
                    return 4;
                }
            }

            string versionDir = VersionIni.ResolveLaunchVersionDir(installRoot);
            if (string.IsNullOrEmpty(versionDir))
            {
                Fail("No usable version: Pending and Current are empty or invalid under:\n" + installRoot);
                return 5;
            }

            // ResolveExePath checks the folder again, so this is null if galtavik.exe vanished
            // after the previous check.
            string exePath = VersionIni.ResolveExePath(installRoot, versionDir);
            if (exePath == null)
            {
                Fail("galtavik.exe not found under:\n" + Path.Combine(installRoot, versionDir));
                return 6;
            }

            var psi = new ProcessStartInfo
            {
                FileName = exePath,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? installRoot,
                UseShellExecute = false,
                Arguments = QuoteArgs(userArgs),
            };
            // The launcher does not wait for the game; it returns 0 as soon as the process is
            // started.
            Process.Start(psi);
            return 0;
        }

        /// <summary>
        /// Builds a command line that the standard Windows argument parser splits back into the
        /// same strings: an empty argument becomes two quotes, one without space, tab or quote
        /// passes unchanged, and any other is wrapped in quotes.
        /// </summary>
        private static string QuoteArgs(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(' ');
                }

                string a = args[i] ?? string.Empty;
                if (a.Length == 0)
                {
                    sb.Append("\"\"");
                }
                else if (a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0)
                {
                    sb.Append(a);
                }
                else
                {
                    sb.Append('"');
                    int backslashes = 0;
                    // Backslashes are counted rather than copied because their meaning depends on
                    // what follows: before a quote each is doubled and one more escapes the quote,
                    // e.g. a\"b becomes "a\\\"b"; before any other character they stay literal.
                    foreach (char c in a)
                    {
                        if (c == '\\')
                        {
                            backslashes++;
                            continue;
                        }

                        sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                        backslashes = 0;
                        sb.Append(c);
                    }

                    // Trailing backslashes are doubled so they do not escape the closing quote,
                    // e.g. C:\a b\ becomes "C:\a b\\".
                    sb.Append('\\', backslashes * 2);
                    sb.Append('"');
                }
            }

            return sb.ToString();
        }

        private static void Fail(string message)
        {
            MessageBox.Show(message, "GaltaVikLauncher", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
