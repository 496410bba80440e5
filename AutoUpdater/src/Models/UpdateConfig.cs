using System;

namespace AutoUpdater.Models
{
    /// <summary>
    /// 更新配置，由启动参数中的base64 JSON反序列化得到
    /// </summary>
    public class UpdateConfig
    {
        /// <summary>
        /// 主程序名称（不含.exe）
        /// </summary>
        public string callExeName { get; set; }
        /// <summary>
        /// 当前版本的安装目录
        /// </summary>
        public string appDir { get; set; }
        /// <summary>
        /// 当前版本，由主程序文件版本得到
        /// </summary>
        public Version currentVersion { get; set; }
        /// <summary>
        /// 主程序进程ID
        /// </summary>
        public int mainProcessId { get; set; }
        /// <summary>
        /// 替换用的图标文件路径
        /// </summary>
        public string iconPath { get; set; }
        /// <summary>
        /// 新版本信息
        /// </summary>
        public UpdateInfo updateInfo { get; set; }
    }
}
