using System.Runtime.Serialization;

namespace BrateRa.Models
{
    /// <summary>
    /// 外层安装引擎传入的安装参数（启动参数拼接后的 JSON）。
    /// </summary>
    [DataContract]
    public class InstallerConfig
    {
        /// <summary>宿主窗口句柄；非 0 表示由外层安装引擎承载。</summary>
        [DataMember(Name = "Owner")]
        public long Owner { get; set; }

        /// <summary>外层安装引擎进程 ID；0 或以下表示不监听其退出。</summary>
        [DataMember(Name = "InnoPID")]
        public int InnoPID { get; set; }

        /// <summary>
        /// These Name values must match the keys in the JSON passed by the outer installer engine.
        /// Renaming a property is fine, but changing a Name breaks parsing.
        /// </summary>
        [DataMember(Name = "InstallPath")]
        public string InstallPath { get; set; }

        /// <summary>所需空间（字节）。</summary>
        [DataMember(Name = "SpaceNeeded")]
        public long SpaceNeeded { get; set; }

        [DataMember(Name = "Upgrade")]
        public bool Upgrade { get; set; }

        /// <summary>"0" 未安装，其他数字表示已安装。</summary>
        [DataMember(Name = "IsInstalled")]
        public string IsInstalled { get; set; }
    }
}
