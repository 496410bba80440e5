/*
 * A localized variant of the update prompt that shows the version on versionBtn and the release
 * notes with two warning lines. It has no forced-update check. Texts come from LanguageHelper in
 * field initializers, which run before the constructor body, so they are ready when
 * InitializeUIData sets them. Choosing to update opens the same BelritroUpdateProgressWindowV2 as
 * the V2 prompt, with the same config, and closes this window.
 */
using System;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using AutoUpdater.Models;

namespace AutoUpdater.Views
{
    /// <summary>
    /// 主界面更新窗口
    /// </summary>
    public partial class BelritroUpdateWindowV3 : Window
    {
        public const int WM_CLOSE = 0x0010;

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(
        IntPtr hWnd, // handle to destination window
        int Msg, // message
        int wParam, // first message parameter
        int lParam // second message parameter
        );

        /// <summary>
        /// Overwritten by the constructor's argument before any use.
        /// </summary>
        private UpdateConfig appUpdateConfig = new UpdateConfig();


        string Common_Upgrade = LanguageHelper.GetLanguageText("Common_Upgrade");

        string Common_Update = LanguageHelper.GetLanguageText("Common_Update");
        string Common_Update2 = LanguageHelper.GetLanguageText("Common_Update2");

        /// <summary>
        /// This field is filled from the key "Common_Service", not from a key matching its name,
        /// and is used as the reminder heading.
        /// </summary>
        string Common_FReminder = LanguageHelper.GetLanguageText("Common_Service");
        string Common_Warn1 = LanguageHelper.GetLanguageText("Common_Warn1");
        string Common_Warn2 = LanguageHelper.GetLanguageText("Common_Warn2");
        string Common_Break = LanguageHelper.GetLanguageText("Common_Break");
        string Common_ProxyPanel = LanguageHelper.GetLanguageText("Common_ProxyPanel");
        string Common_Online = LanguageHelper.GetLanguageText("Common_Online");

        public BelritroUpdateWindowV3(UpdateConfig config)
        {
            // Controls must exist and the config must be assigned before InitializeUIData runs.
            InitializeComponent();
            this.appUpdateConfig = config;
            InitializeUIData();
        }

        private void InitializeUIData()
        {
            // These labels get their localized text here, at runtime.
            UpgradeLabel.Content = Common_Upgrade;
            Update1.Content = Common_Update;
            Update2.Content = Common_Update2;

            Title = appUpdateConfig.callExeName;
            versionBtn.Content = "V" + appUpdateConfig.updateInfo.version;
            // Unlike V2, no empty line comes before the description.
            tbx_des.AppendText(appUpdateConfig.updateInfo.updateDescription);
            tbx_des.AppendText(Common_FReminder + ":" + Environment.NewLine);
            tbx_des.AppendText(Common_Warn1 +Environment.NewLine);
            tbx_des.AppendText(Common_Warn2+ Environment.NewLine);
        }
        //字符串解码  
        private string FromBase64String(string base64Str)
        {
            // Throws FormatException on invalid Base64, and the bytes are read as UTF-8.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Str));
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Terminates the process with code 0, skipping the update.
            Environment.Exit(0);
        }
        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // Showing the next window before Close keeps an updater window open.
            BelritroUpdateProgressWindowV2 win = new BelritroUpdateProgressWindowV2(appUpdateConfig);
            win.Show();
            Close();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
