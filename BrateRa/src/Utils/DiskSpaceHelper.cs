using System;
using System.Globalization;
using System.IO;

namespace BrateRa.Utils
{
    /// <summary>
    /// 安装目录所在磁盘的剩余空间。
    /// </summary>
    public static class DiskSpaceHelper
    {
        private const double BytesPerMB = 1024.0 * 1024;
        private const double BytesPerGB = 1024.0 * 1024 * 1024;

        /// <summary>路径所在磁盘的可用字节数；磁盘不存在或未就绪时为 0。</summary>
        public static ulong GetSpaceLeft(string path)
        {
            try
            {
                // Made absolute first so a relative path still gives a drive root; an invalid path
                // throws and returns 0.
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
                if (!drive.IsReady)
                    return 0;
                return (ulong)drive.AvailableFreeSpace;
            }
            catch (Exception ex)
            {
                LogHelper.Warning("DiskSpaceHelper.GetSpaceLeft(" + path + "): " + ex.Message);
                return 0;
            }
        }

        /// <summary>可用空间文本，例如 "12.5 GB" 或 "800 MB"。</summary>
        public static string GetFormattedFreeSpace(string path)
        {
            ulong bytes = GetSpaceLeft(path);
            if (bytes >= BytesPerGB)
                return (bytes / BytesPerGB).ToString("0.#", CultureInfo.InvariantCulture) + " GB";
            // Binary units: 838,860,800 bytes gives "800 MB", rounded down, and an unreadable
            // drive gives "0 MB".
            return Math.Floor(bytes / BytesPerMB).ToString("0", CultureInfo.InvariantCulture) + " MB";
        }
    }
}
