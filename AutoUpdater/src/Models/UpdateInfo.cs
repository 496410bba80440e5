namespace AutoUpdater.Models
{
    /// <summary>
    /// 新版本信息
    /// </summary>
    public class UpdateInfo
    {
        /// <summary>
        /// 更新包下载地址
        /// </summary>
        public string url { get; set; }
        /// <summary>
        /// 新版本号，也是新版本目录名
        /// </summary>
        public string version { get; set; }
        /// <summary>
        /// 更新说明
        /// </summary>
        public string updateDescription { get; set; }
        /// <summary>
        /// 是否静默更新
        /// </summary>
        public bool isSilentUpdate { get; set; }
        /// <summary>
        /// 是否强制更新
        /// </summary>
        public bool forceUpdate { get; set; }
        /// <summary>
        /// 强制更新的版本范围，如 1.0.0.0~1.9.9.9
        /// </summary>
        public string forceVersion { get; set; }
    }
}
