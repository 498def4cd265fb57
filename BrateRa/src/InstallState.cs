using System;

namespace BrateRa
{
    /// <summary>
    /// 安装步骤状态
    /// </summary>
    public enum InstallState
    {
        /// <summary>
        /// Order is the wizard's forward flow; Complete and Failed are both terminal.
        /// </summary>
        Welcome,        // 欢迎页面
        Prepare,        // 准备安装（外层引擎启动中）
        Progress,       // 安装进度页面
        CleanupProgress, // 全盘清理进度页面
        Complete,       // 安装完成页面
        Failed          // 安装失败页面
    }
}
