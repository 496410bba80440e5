/*
 * Provides one shared instance through Instance, created by a private constructor so no other
 * instance can be made. Initialize stores the application name, id and secret in it, overwriting
 * any earlier values.
 */
namespace AutoUpdater.Services
{
    /// <summary>
    /// 自动更新服务（单例）
    /// </summary>
    public class AutoUpdaterService
    {
        public static AutoUpdaterService Instance { get; } = new AutoUpdaterService();

        private string appName;
        private string appId;
        private string appSecret;

        private AutoUpdaterService()
        {
        }

        /// <summary>
        /// 初始化应用信息
        /// </summary>
        public void Initialize(string appName, string appId, string appSecret)
        {
            this.appName = appName;
            this.appId = appId;
            this.appSecret = appSecret;
        }
    }
}
