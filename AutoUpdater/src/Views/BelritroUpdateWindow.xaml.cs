/*
 * Shows the prompt for an available update. The title shows the new version, and the update
 * description is followed by fixed advice about antivirus warnings. Update_Click passes the same
 * config to the progress window, which starts updating at once, and then closes this window.
 * Close_Click exits the process and Min_Click minimizes.
 */
using System;
using System.Text;
using System.Windows;
using System.Runtime.InteropServices;
using AutoUpdater.Models;

namespace AutoUpdater.Views
{
    public partial class BelritroUpdateWindow : Window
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
        /// The empty object is replaced by the constructor's config before any use.
        /// </summary>
        private UpdateConfig appUpdateConfig = new UpdateConfig();

        public BelritroUpdateWindow(UpdateConfig config)
        {
            InitializeComponent();
            this.appUpdateConfig = config;
            InitializeUIData();
        }

        private void InitializeUIData()
        {
            Title = appUpdateConfig.callExeName;
            tbx_title.Text = "新版本V" + appUpdateConfig.updateInfo.version + "升级提示";
            // AppendText adds no line break, so whether the reminder starts on a new line depends
            // on how the description ends.
            tbx_des.AppendText(appUpdateConfig.updateInfo.updateDescription);
            tbx_des.AppendText("温馨提醒：" + Environment.NewLine);
            tbx_des.AppendText("自动升级过程中可能某些杀毒软件会有警告，切记要选择允许，" + Environment.NewLine);
            tbx_des.AppendText("否则有可能导致软件无法正常使用！" + Environment.NewLine);
        }
        //字符串解码  
        private string FromBase64String(string base64Str)
        {
            // Decodes Base64 into UTF-8 text; malformed input throws FormatException.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64Str));
        }

        /// <summary>
        /// 退出应用程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Environment.Exit(0);
        }
        /// <summary>
        /// 升级
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Update_Click(object sender, RoutedEventArgs e)
        {
            BelritroUpdateProgressWindow win = new BelritroUpdateProgressWindow(appUpdateConfig);
            // The progress window is shown before this one closes, so a window stays open
            // throughout.
            win.Show();
            Close();
        }

        private void Min_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }
    }
}
