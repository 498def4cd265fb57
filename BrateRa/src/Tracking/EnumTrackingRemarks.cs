using System;

namespace BrateRa.Tracking
{
    /// <summary>
    /// Numeric values are fixed; renumbering changes what existing tracking keys refer to.
    /// </summary>
    internal enum EnumTrackingRemarks
    {
        /// <summary>
        /// 客户端版本
        /// </summary>
        Version = 0,
        /// <summary>
        /// 实例Id
        /// </summary>
        InstanceId = 1,
        /// <summary>
        /// 安装来源
        /// </summary>
        InstallSource = 2,
        /// <summary>
        /// 安装路径
        /// </summary>
        InstallPath = 3,
        /// <summary>
        /// 设备指纹编码
        /// </summary>
        DeviceId = 4,
        /// <summary>
        /// 系统类型
        /// </summary>
        OsName = 5,
        /// <summary>
        /// Values 6 to 9 have no descriptions; their meaning comes only from their names.
        /// </summary>
        AutoStart = 6,
        InstallFailedReason = 7,

        EvritraId = 8,


        /// <summary>
        /// Values 10 to 15 are reported only by the uninstall flow.
        /// </summary>
        Account = 9,
        /// <summary>
        /// 卸载时清空用户数据
        /// </summary>
        UninstallCleanUserData = 10,

        /// <summary>
        /// 卸载时清理端侧模型
        /// </summary>
        UninstallCleanLocalModel = 11,

        /// <summary>
        /// 卸载原因
        /// </summary>
        UninstallReasonSelected = 12,

        /// <summary>
        /// 其他原因
        /// </summary>
        UninstallReasonOthers = 13,

        /// <summary>
        /// 不感兴趣
        /// </summary>
        UninstallUninterested = 14,

        /// <summary>
        /// 卸载失败
        /// </summary>
        UninstallFailedReason = 15
    }
}
