using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace BrateRa.Utils
{
    /// <summary>
    /// 读取产品用户目录 %USERPROFILE%\.galtavik 下的 galtavik-config.json。
    /// </summary>
    internal static class GaltavikConfigReader
    {
        private const string ConfigFileName = "galtavik-config.json";
        private const string TestPaasBaseUrl = "https://ai-velvitor-paas-test.evritra.com";
        private const string ProductionPaasBaseUrl = "https://ai-velvitor-paas.evritra.com";

        internal static string GetGaltavikHomePath()
        {
            // The folder is per user, so each Windows account reads its own config file.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galtavik");
        }

        /// <summary>配置文件存在时返回其完整路径，否则 null。</summary>
        internal static string TryGetConfigFilePath()
        {
            string path = Path.Combine(GetGaltavikHomePath(), ConfigFileName);
            return File.Exists(path) ? path : null;
        }

        internal static bool TryReadConfig(out GaltavikConfigDocument config)
        {
            config = null;
            string path = TryGetConfigFilePath();
            if (path == null)
                return false;
            try
            {
                config = JsonParser.ParseJson<GaltavikConfigDocument>(File.ReadAllText(path, Encoding.UTF8));
                // JSON that parses to null counts as a failed read; config is null whenever this
                // returns false.
                return config != null;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("GaltavikConfigReader: cannot read " + path + " — " + ex.Message);
                config = null;
                return false;
            }
        }

        /// <summary>"test" 为测试环境，其他任何值为生产环境。</summary>
        internal static string ResolvePaasBaseUrl(string environment)
        {
            // Null, blank and padded values are all handled, so " TEST " selects the test URL and
            // a missing environment selects production.
            return string.Equals((environment ?? string.Empty).Trim(), "test", StringComparison.OrdinalIgnoreCase)
                ? TestPaasBaseUrl
                : ProductionPaasBaseUrl;
        }

        [DataContract]
        internal sealed class GaltavikConfigDocument
        {
            [DataMember(Name = "environment")]
            public string Environment { get; set; }

            [DataMember(Name = "instanceId")]
            public string InstanceId { get; set; }
        }
    }
}
