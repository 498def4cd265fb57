using BrateRa.Utils;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

namespace BrateRa.Tracking
{
    /// <summary>
    /// 安装/卸载埋点：每个事件追加一行 JSON 到 %LocalAppData%\GaltaVik\BrateRa\tracking.log。
    /// </summary>
    internal static class TrackingEventWriter
    {
        private const string TrackingFileName = "tracking.log";
        /// <summary>
        /// Serializes appends from threads in this process only; other processes writing the file
        /// are not covered.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// 写入一条埋点；remarks 以 <see cref="EnumTrackingRemarks"/> 的数值为键，并总带上版本号与设备 SN。
        /// 失败只写日志。
        /// </summary>
        public static void WriteInstallEvent(string id, string eventCode, string eventName,
            string exposureCode, string pageCode, string eventType,
            EnumTrackingRemarks? remark = null, string remarkValue = null)
        {
            try
            {
                var remarks = new Dictionary<string, string>();
                // The caller's remark is added first, so a remark passed as Version or DeviceId is
                // overwritten below.
                if (remark.HasValue)
                    remarks[RemarkKey(remark.Value)] = remarkValue ?? string.Empty;
                remarks[RemarkKey(EnumTrackingRemarks.Version)] =
                    Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Reading SN may run a WMI query, and the value may be empty.
                remarks[RemarkKey(EnumTrackingRemarks.DeviceId)] = SystemInfoHelper.SN;

                var record = new TrackingEventRecord
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    Id = id ?? string.Empty,
                    EventCode = eventCode ?? string.Empty,
                    EventName = eventName ?? string.Empty,
                    ExposureCode = exposureCode ?? string.Empty,
                    PageCode = pageCode ?? string.Empty,
                    EventType = eventType ?? string.Empty,
                    Remarks = remarks
                };
                string line = JsonParser.ToJson(record);

                string dir = Path.Combine(Logger.GetGaltaVikLocalAppDataRoot(), "BrateRa");
                lock (_lock)
                {
                    Directory.CreateDirectory(dir);
                    // Each event is one JSON object followed by a newline. The encoding writes no
                    // byte-order mark.
                    File.AppendAllText(Path.Combine(dir, TrackingFileName), line + Environment.NewLine,
                        new UTF8Encoding(false));
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("TrackingEventWriter: " + eventCode + "/" + eventName + " " + ex.Message);
            }
        }

        private static string RemarkKey(EnumTrackingRemarks remark)
        {
            // The enum's numeric value is the key, so a member valued 3 becomes "3". Renumbering
            // the enum changes the logged keys.
            return ((int)remark).ToString(CultureInfo.InvariantCulture);
        }

        [DataContract]
        private sealed class TrackingEventRecord
        {
            /// <summary>
            /// Order fixes the field sequence within each JSON line.
            /// </summary>
            [DataMember(Name = "time", Order = 0)]
            public string Time { get; set; }

            [DataMember(Name = "id", Order = 1)]
            public string Id { get; set; }

            [DataMember(Name = "eventCode", Order = 2)]
            public string EventCode { get; set; }

            [DataMember(Name = "eventName", Order = 3)]
            public string EventName { get; set; }

            [DataMember(Name = "exposureCode", Order = 4)]
            public string ExposureCode { get; set; }

            [DataMember(Name = "pageCode", Order = 5)]
            public string PageCode { get; set; }

            [DataMember(Name = "eventType", Order = 6)]
            public string EventType { get; set; }

            [DataMember(Name = "remarks", Order = 7)]
            public Dictionary<string, string> Remarks { get; set; }
        }
    }
}
