using System;
using System.IO;
using System.Text;
using BrateRa.Utils;
using Xunit;

namespace Program.Tests
{
    public class UninstallWizardTests : IDisposable
    {
        /// <summary>
        /// Fixed at construction from the real home folder.
        /// </summary>
        private readonly string _configPath =
            Path.Combine(GaltavikConfigReader.GetGaltavikHomePath(), "galtavik-config.json");
        private readonly string _savedConfig;

        public UninstallWizardTests()
        {
            // Mono takes the home folder from HOME at start, so the config is arranged in the
            // real ~/.galtavik and whatever was there is put back afterwards.
            _savedConfig = File.Exists(_configPath) ? File.ReadAllText(_configPath) : null;
            Directory.CreateDirectory(Path.GetDirectoryName(_configPath));
        }

        public void Dispose()
        {
            if (_savedConfig != null)
                File.WriteAllText(_configPath, _savedConfig);
            else
                File.Delete(_configPath);
        }

        /// <summary>What the wizard's log gained while the action ran.</summary>
        private static string LogWrittenBy(Action action)
        {
            string path = Logger.Instance.CurrentLogFilePath;
            long start = new FileInfo(path).Length;
            action();
            // ReadWrite sharing because the logger may still hold the file open. Reading starts at
            // the old length, so only new text is returned.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = start;
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        [Fact]
        public void ConfigReader_ReadsInstanceFromHomeAndNotifierGetsThatInstance()
        {
            File.WriteAllText(_configPath,
                "{\"environment\":\"test\",\"instanceId\":\" inst-42 \",\"model\":{\"name\":\"x\"}}");

            GaltavikConfigReader.GaltavikConfigDocument config;
            Assert.True(GaltavikConfigReader.TryReadConfig(out config));
            Assert.Equal("test", config.Environment);
            // The reader keeps the instanceId untrimmed, while the notifier trims it for the URL
            // below.
            Assert.Equal(" inst-42 ", config.InstanceId);
            Assert.Equal(_configPath, GaltavikConfigReader.TryGetConfigFilePath());

            // Mono has no COM, so the MSXML request cannot be sent here.
            string log = LogWrittenBy(() => InstanceUninstallNotifier.TryNotifyBestEffort("http://127.0.0.1:9/"));
            Assert.Contains("GET http://127.0.0.1:9/ai-velvitor-claw/api/galtaVik/AuthWhiteList/instance/uninstall/inst-42", log);
            Assert.Contains("MSXML send failed", log);
        }

        [Fact]
        public void BuildNotifyUrl_TrimsBaseAndEscapesIdAsOneSegment()
        {
            // Whitespace and trailing slashes are cut from the base. The trimmed id is escaped, so
            // "/" becomes %2F and the id stays one path segment.
            Assert.Equal("https://paas.example/ai-velvitor-claw/api/galtaVik/AuthWhiteList/instance/uninstall/a%2Fb%20c%3Fd",
                InstanceUninstallNotifier.BuildNotifyUrl(" https://paas.example// ", " a/b c?d "));
        }

        [Fact]
        public void Notifier_SkipsWithoutConfigOrInstanceId()
        {
            File.Delete(_configPath);
            string log = LogWrittenBy(() => InstanceUninstallNotifier.TryNotifyBestEffort(null));
            Assert.Contains("skip — galtavik-config not found", log);
            Assert.Contains("config missing", log);

            // A whitespace-only instanceId counts as missing, and no request is logged.
            File.WriteAllText(_configPath, "{\"environment\":\"prod\",\"instanceId\":\"  \"}");
            log = LogWrittenBy(() => InstanceUninstallNotifier.TryNotifyBestEffort(null));
            Assert.Contains("skip — instanceId missing environment=prod", log);
            Assert.DoesNotContain("GET ", log);
        }
    }
}
