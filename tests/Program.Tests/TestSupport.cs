using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace Program.Tests
{
    /// <summary>Temporary folders and Mono runs of the built programs.</summary>
    internal static class TestSupport
    {
        public static readonly string OutputDir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>stubs/ at the top of the repository.</summary>
        public static readonly string StubsDir =
            Path.GetFullPath(Path.Combine(OutputDir, "..", "..", "..", "..", "..", "stubs"));

        public static string NewTempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "galtavik-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Copies the galtavik.exe stand-in to the given path.</summary>
        public static void PlaceRecorder(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(Path.Combine(StubsDir, "galtavik.exe"), path, true);
        }

        /// <summary>
        /// Runs an assembly under mono from another working directory. Each argument is passed in
        /// single quotes, which Mono's command-line splitter keeps literally.
        /// </summary>
        public static int RunMono(string exePath, string[] args, out string stderr)
        {
            var psi = new ProcessStartInfo
            {
                FileName = "mono",
                Arguments = "'" + exePath + "' " + string.Join(" ", args.Select(a => "'" + a + "'")),
                WorkingDirectory = Path.GetTempPath(),
                UseShellExecute = false,
                RedirectStandardError = true,
            };
            psi.EnvironmentVariables["LD_LIBRARY_PATH"] = OutputDir;
            using (var process = Process.Start(psi))
            {
                stderr = process.StandardError.ReadToEnd();
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                    throw new TimeoutException(exePath + " did not exit");
                }
                return process.ExitCode;
            }
        }

        /// <summary>What the stand-in at recorderPath wrote: folder, working directory, arguments.</summary>
        public static string[] WaitForRecord(string recorderPath)
        {
            string record = recorderPath + ".txt";
            for (int i = 0; i < 100 && !File.Exists(record); i++)
                Thread.Sleep(100);
            Thread.Sleep(200);
            return File.ReadAllLines(record);
        }
    }
}
