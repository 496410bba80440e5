/*
 * A WPF window that announces a new version, shows its release notes with a fixed warning, and
 * lets the user start the update, minimize the window or quit. The constructor stores the given
 * UpdateConfig and then fills the UI from it. A forced update hides BtnList and NextBtn. If
 * forceVersion holds a "low~high" range, the update is forced only when the current version falls
 * inside that range. Update_Click passes the same config to BelritroUpdateProgressWindowV2 and
 * closes this window.
 */
using System;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using AutoUpdater.Models;

namespace AutoUpdater.Views
{
    public partial class BelritroUpdateWindowV2 : Window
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
        /// Replaced by the constructor's argument before InitializeUIData reads it.
        /// </summary>
        private UpdateConfig appUpdateConfig = new UpdateConfig();

        public BelritroUpdateWindowV2(UpdateConfig config)
        {
            // InitializeComponent must run first so tbx_title, tbx_des and the buttons exist, and
            // the config must be assigned before InitializeUIData reads it.
            InitializeComponent();
            this.appUpdateConfig = config;
            InitializeUIData();
        }

        private void InitializeUIData()
        {
            Title = appUpdateConfig.callExeName;
            tbx_title.Text = "新版本V" + appUpdateConfig.updateInfo.version + "升级提示";
            // The notes begin with an empty line, followed by updateDescription and then the fixed
            // reminder lines.
            tbx_des.AppendText(Environment.NewLine);
            tbx_des.AppendText(appUpdateConfig.updateInfo.updateDescription);
            tbx_des.AppendText("温馨提醒：" + Environment.NewLine);
            tbx_des.AppendText("自动升级过程中可能某些杀毒软件会有警告，切记要选择允许，" + Environment.NewLine);
            tbx_des.AppendText("否则有可能导致软件无法正常使用！" + Environment.NewLine);

            // Defaults to true, so without a range the forceUpdate flag alone decides.
            bool enableForce = true;
            if (!string.IsNullOrWhiteSpace(appUpdateConfig.updateInfo.forceVersion) && appUpdateConfig.updateInfo.forceVersion.Contains("~"))
            {
                // Only the first two parts are used, and both must parse as a Version or the
                // Version constructor throws. For example, "1.0~1.5" with current 1.2 gives true
                // and the buttons are hidden, while current 1.6 gives false and they stay.
                string[] versions = appUpdateConfig.updateInfo.forceVersion.Split('~');
                enableForce = CompareVersion(versions[0].Trim(), versions[1].Trim(), appUpdateConfig.currentVersion);
            }
            if (appUpdateConfig.updateInfo.forceUpdate && enableForce)
            {
                this.BtnList.Visibility = Visibility.Hidden;
                this.NextBtn.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// 比较版本大小
        /// </summary>
        /// <param name="version1"></param>
        /// <param name="version2"></param>
        /// <returns></returns>
        private bool CompareVersion(string version1, string version2, Version currVersion)
        {
            // The range is inclusive at both ends: 1.0 <= 1.0 <= 1.5 counts as inside.
            var ver1 = new Version(version1);
            var ver2 = new Version(version2);
            if (ver1 <= currVersion && currVersion <= ver2)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        //字符串解码  
        private string FromBase64String(string base64Str)
        {
            // Convert.FromBase64String throws FormatException on input that is not valid Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Str));
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process with exit code 0, not just this window.
            Environment.Exit(0);
        }
        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            // The progress window is shown before this one closes, so an updater window stays open
            // throughout.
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
