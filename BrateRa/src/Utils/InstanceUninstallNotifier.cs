/*
 * Sends one best-effort GET to tell the platform service that an instance was uninstalled.
 * TryNotifyBestEffort reads the instance id and environment from the galtavik-config document. It
 * takes the service base URL from its argument or, failing that, from the environment, then builds
 * the URL with BuildNotifyUrl and sends it through MsxmlHttp. Every exit path, thrown exceptions
 * included, ends with one OperationResult log line under "instance_uninstall_notify", so the
 * caller never sees a failure. A missing config ends the call with only log entries.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrateRa.Utils
{
    /// <summary>
    /// 卸载后向 ai-velvitor-paas 发起一次 GET（<c>/ai-velvitor-claw/api/galtaVik/AuthWhiteList/instance/uninstall/{instanceId}</c>）。
    /// 实例信息来自 <c>galtavik-config</c>（<see cref="GaltavikConfigReader.TryReadConfig"/> 读取为 GaltavikConfigDocument）。
    /// </summary>
    internal static class InstanceUninstallNotifier
    {
        /// <summary>
        /// Ends in "/" so the escaped instance id is appended directly as the last path segment.
        /// </summary>
        private const string ApiPathPrefix = "/ai-velvitor-claw/api/galtaVik/AuthWhiteList/instance/uninstall/";

        /// <summary>
        /// 任意失败仅写日志，不影响卸载退出码。
        /// <paramref name="paasBaseUrl"/> 可为 <c>null</c>；为空时按 environment 回退 <see cref="GaltavikConfigReader.ResolvePaasBaseUrl"/>。
        /// </summary>
        internal static void TryNotifyBestEffort(string paasBaseUrl)
        {
            // Both paths are read only for logging here; a null config path is shown as
            // "(missing)".
            var galtavikHome = GaltavikConfigReader.GetGaltavikHomePath();
            var configPathHint = GaltavikConfigReader.TryGetConfigFilePath();
            LogHelper.StepInfo(
                "instance_uninstall_notify_begin",
                "galtavikHome=" + galtavikHome
                + " configPath=" + (configPathHint ?? "(missing)")
                + " runsBeforeOptionalGaltavikDelete=true http=MsxmlHttp");

            try
            {
                GaltavikConfigReader.GaltavikConfigDocument config;
                // A failed read and a null document are handled the same way: log a skip and
                // return without any network call.
                if (!GaltavikConfigReader.TryReadConfig(out config) || config == null)
                {
                    LogHelper.Info(
                        "InstanceUninstallNotify: skip — galtavik-config not found under " + galtavikHome);
                    LogHelper.OperationResult("instance_uninstall_notify", false, "config missing");
                    return;
                }

                LogHelper.Info(
                    "InstanceUninstallNotify: loaded config from " + configPathHint
                    + " sizeBytes=" + new FileInfo(configPathHint).Length);

                var environment = config.Environment ?? string.Empty;
                // The id is trimmed before the emptiness check, so an id of only spaces also ends
                // the call here.
                var instanceId = (config.InstanceId ?? string.Empty).Trim();
                if (string.IsNullOrEmpty(instanceId))
                {
                    LogHelper.Info(
                        "InstanceUninstallNotify: skip — instanceId missing environment="
                        + (string.IsNullOrWhiteSpace(environment) ? "(empty)" : environment.Trim()));
                    LogHelper.OperationResult("instance_uninstall_notify", false, "instanceId missing");
                    return;
                }

                // Used only in log text; a blank environment is reported as "test(default)",
                // matching the fallback below.
                var environmentLabel = string.IsNullOrWhiteSpace(environment) ? "test(default)" : environment.Trim();
                var paasNorm = (paasBaseUrl ?? string.Empty).Trim();
                // An explicit base URL wins. When it is blank, ResolvePaasBaseUrl is asked for
                // "test" if the environment is blank, otherwise for the environment exactly as
                // read, untrimmed.
                if (string.IsNullOrWhiteSpace(paasNorm))
                {
                    paasNorm = string.IsNullOrWhiteSpace(environment)
                        ? GaltavikConfigReader.ResolvePaasBaseUrl("test")
                        : GaltavikConfigReader.ResolvePaasBaseUrl(environment);
                }

                var url = BuildNotifyUrl(paasNorm, instanceId);
                LogHelper.Info(
                    "InstanceUninstallNotify: resolved environment=" + environmentLabel
                    + " paasBaseUrl=" + paasNorm
                    + " instanceId=" + instanceId);
                LogHelper.Info("InstanceUninstallNotify: GET " + url);

                var sw = Stopwatch.StartNew();
                int status;
                // A false return means nothing usable came back, so status is not inspected on
                // that path.
                if (!MsxmlHttp.TryGet(url, out status))
                {
                    sw.Stop();
                    LogHelper.Warning(
                        "InstanceUninstallNotify: MSXML send failed elapsedMs=" + sw.ElapsedMilliseconds);
                    LogHelper.OperationResult(
                        "instance_uninstall_notify",
                        false,
                        "MSXML send failed");
                    return;
                }

                sw.Stop();
                // Only 200–299 counts as success; for example 204 succeeds, while 404 logs a
                // warning and a failed result with details "HTTP 404".
                if (status >= 200 && status < 300)
                {
                    LogHelper.Info(
                        "InstanceUninstallNotify: HTTP ok status=" + status
                        + " elapsedMs=" + sw.ElapsedMilliseconds);
                    LogHelper.OperationResult(
                        "instance_uninstall_notify",
                        true,
                        "status=" + status + " elapsedMs=" + sw.ElapsedMilliseconds);
                }
                else
                {
                    LogHelper.Warning(
                        "InstanceUninstallNotify: HTTP error status=" + status
                        + " elapsedMs=" + sw.ElapsedMilliseconds);
                    LogHelper.OperationResult("instance_uninstall_notify", false, "HTTP " + status);
                }
            }
            catch (Exception ex)
            {
                // Any exception inside the try, including from the config read or the URL build,
                // is reduced to its message and logged, never rethrown.
                LogHelper.Warning("InstanceUninstallNotify: unexpected error — " + ex.Message);
                LogHelper.OperationResult("instance_uninstall_notify", false, ex.Message);
            }
        }

        /// <summary>
        /// Trims the base and strips trailing slashes so the prefix's leading slash is not doubled,
        /// then percent-escapes the trimmed id. For example, base "B/" and id " a b/c " give "B" +
        /// prefix + "a%20b%2Fc". A null base yields a URL that starts with the path.
        /// </summary>
        internal static string BuildNotifyUrl(string paasBaseUrl, string instanceId)
        {
            var baseTrim = (paasBaseUrl ?? string.Empty).Trim().TrimEnd('/');
            var esc = Uri.EscapeDataString((instanceId ?? string.Empty).Trim());
            return baseTrim + ApiPathPrefix + esc;
        }
    }
}
