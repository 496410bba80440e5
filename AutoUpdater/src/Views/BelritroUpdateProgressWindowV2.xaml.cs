/*
 * Runs an interactive update with a progress bar. The constructor calls Start, which closes
 * running instances of the target application and then downloads update.zip; its completion
 * handler extracts the package beside the current install, carries config.ini and brand.ini over,
 * and replaces icons. On 64-bit systems it then launches the new executable, deletes older version
 * folders and exits; on 32-bit systems a second download installs a core package, and its handler
 * ends the same way. All status output goes through UpdateProgressStatus, which marshals onto the
 * UI thread.
 */
using AutoUpdater.Models;
using AutoUpdater.Utiles;
using AutoUpdater.Utils;
using NLog;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace AutoUpdater.Views
{
    /// <summary>
    /// BelritroUpdateProgressWindowV2.xaml 的交互逻辑
    /// </summary>
    public partial class BelritroUpdateProgressWindowV2 : Window
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Settings passed in by the caller; appDir, callExeName, mainProcessId, updateInfo and
        /// currentVersion drive every step below.
        /// </summary>
        private UpdateConfig appUpdateInfo;
        /// <summary>
        /// Windows message asking a window to close, sent to the main process before it is killed.
        /// </summary>
        public const int WM_CLOSE = 0x0010;
        //下载器中文介绍
        string Common_UpInitialization = LanguageHelper.GetLanguageText("Common_UpInitialization");
        /// <summary>
        /// These texts are read once when the window is constructed, from whichever language is
        /// active then; a later language switch does not refresh them.
        /// </summary>
        string Common_FileDownFail = LanguageHelper.GetLanguageText("Common_FileDownFail");
        string Common_FileCopy = LanguageHelper.GetLanguageText("Common_FileCopy");
        string Common_KernelDownFail = LanguageHelper.GetLanguageText("Common_KernelDownFail");
        string Common_FileDownload = LanguageHelper.GetLanguageText("Common_FileDownload");
        string Common_KernelDownload= LanguageHelper.GetLanguageText("Common_KernelDownload");

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        /// <summary>
        /// 
        /// </summary>
        /// <param name="appUpdateInfo"></param>
        public BelritroUpdateProgressWindowV2(UpdateConfig appUpdateInfo)
        {
            InitializeComponent();
            // These ServicePointManager settings are process-wide and apply to later .NET HTTP
            // requests in this process.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            this.appUpdateInfo = appUpdateInfo;
            this.Title = this.appUpdateInfo.callExeName;
            this.CrlCustom.AutoPlayInterval = TimeSpan.FromSeconds(3);
            // Start is async void and not awaited, so the constructor returns while the update
            // proceeds in the background.
            Start();
        }

        private async void Start()
        {
            log.Info("开始更新");
            // Running instances are closed first so their files are not locked during the later
            // copy.
            await CloseProcess();
            var url = appUpdateInfo.updateInfo.url;
            log.Info("updateInfo:" + url);
            Task.Run(() =>
            {
                //下载路径
                var curDir = Environment.CurrentDirectory;
                var localcurls = Directory.GetFiles(appUpdateInfo.appDir, "curl.exe",
                    SearchOption.AllDirectories);
                // The downloader gets the curl.exe under appDir\NewTools; the package lands in the
                // current directory as update.zip, tagged with a fresh GUID as file id.
                var localcurl = Path.Combine(appUpdateInfo.appDir, "NewTools", "curl.exe");
                FileDownloadUtil client = new FileDownloadUtil(url, curDir, "update.zip", Guid.NewGuid().ToString(), localcurl);
                // Download is called on a thread-pool thread, and the handlers rely on
                // UpdateProgressStatus to reach the UI.
                client.ProgressChanged += UpdateProgress;
                client.DownloadFinish += Client_DownloadFileCompleted;
                client.Download();

            });
        }
        /// <summary>
        /// 关闭进程
        /// </summary>
        /// <returns></returns>
        private Task<bool> CloseProcess()
        {
            log.Info("开始关闭主进程");
            return Task.Run(() =>
            {
                // Matches by process name without extension, so callExeName is used as the bare
                // base name.
                var processes = Process.GetProcessesByName(appUpdateInfo.callExeName);
                if (processes.Length > 0)
                {
                    UpdateProgressStatus(0, Common_UpInitialization + ":");
                    double cnt = 0;
                    foreach (var proc in processes)
                    {
                        // The main process is skipped here and closed gracefully by
                        // KillMainProcess; the percentage still counts it, e.g. 4 matches with one
                        // main give 25, 50, 75.
                        if (proc.Id != appUpdateInfo.mainProcessId)
                        {
                            log.Info($"开始{proc.Id}-{proc.ProcessName}关闭主进程");
                            if (!proc.HasExited)
                            {
                                proc.Kill();
                            }
                            cnt++;
                            int percent = (int)((cnt / processes.Length) * 100);
                            UpdateProgressStatus(percent, Common_UpInitialization + ":");
                        }
                    }
                }
                // Runs even when no process matched by name, since mainProcessId may still
                // identify a running process.
                KillMainProcess();
                return true;
            });
        }
        /// <summary>
        /// 关闭主进程
        /// </summary>
        private void KillMainProcess()
        {
            try
            {
                // A mainProcessId of 0 means no main process was given.
                if (appUpdateInfo.mainProcessId != 0)
                {
                    // GetProcessById throws when no such process exists; the catch below turns
                    // that into a console message.
                    var mainProcess = Process.GetProcessById(appUpdateInfo.mainProcessId);
                    if (mainProcess == null)
                    {
                        return;
                    }
                    // SendMessage waits until the target window handles WM_CLOSE, giving the
                    // application a chance to close itself before the 3-second wait and forced
                    // kill.
                    SendMessage(mainProcess.MainWindowHandle, WM_CLOSE, 0, 0);
                    mainProcess.WaitForExit(3000);
                    if (!mainProcess.HasExited)
                    {
                        mainProcess.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// 删除不需要的文件
        /// </summary>
        private void FileClean()
        {
            // Deletes every .dll and .exe directly inside appDir, leaving subfolders alone and
            // sparing the four listed names, which must match exactly including case; each failed
            // deletion is logged and skipped.
            try
            {
                List<string> avoidFile = new List<string>()
                {
                    "HVMRun64.dll","HVMRuntm.dll","unins000.data","unins000.exe"
                };

                var dllFiles = Directory.GetFiles(appUpdateInfo.appDir, "*.dll");
                var exeFiles = Directory.GetFiles(appUpdateInfo.appDir, "*.exe");
                foreach (var file in dllFiles)
                {
                    var fileName = Path.GetFileName(file);
                    if (!avoidFile.Contains(fileName))
                    {
                        try
                        {
                            log.Info("清理" + file);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            log.Info(ex, "清理" + file + ",失败");
                            Console.WriteLine(ex);
                            continue;
                        }
                    }
                }
                foreach (var file in exeFiles)
                {
                    var fileName = Path.GetFileName(file);
                    if (!avoidFile.Contains(fileName))
                    {
                        try
                        {
                            log.Info("清理" + file);
                            File.Delete(file);
                        }
                        catch (Exception ex)
                        {
                            log.Info(ex, "清理" + file + ",失败");
                            continue;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Info(ex, "文件清理异常");
                Console.WriteLine(ex);
            }
        }
        /// <summary>
        /// 文件下载完成
        /// </summary>
        /// <param name="isSuccess">文件下载是否成功</param>
        /// <param name="downloadPath">文件下载路径</param>
        /// <param name="fileId"></param>
        /// <param name="msg">失败信息</param>
        private async void Client_DownloadFileCompleted(bool isSuccess, string downloadPath, string fileId, string msg = null)
        {
            // A failed download only shows the failure text at 0% and leaves the window open.
            if (!isSuccess)
            {
                UpdateProgressStatus(0, Common_FileDownFail + ".");
                return;
            }
            log.Info("更新包下载完成.");
            // Not awaited: this fills the bar from 0 to 49 over about five seconds (50 steps of
            // 100 ms) while extraction runs, and can still be writing when copy progress arrives.
            Task.Run(() =>
            {
                for(int i = 0;i< 50; i++)
                {
                    Thread.Sleep(100);
                    UpdateProgressStatus(i, Common_FileCopy + ":");
                }
            });
           var updateSucceeded = await Task.Run(() =>
               {
                   //解压文件
                   var curDir = Environment.CurrentDirectory;

                   var tempDir = Path.Combine(curDir, "temp");
                   if (!Directory.Exists(tempDir))
                   {
                       Directory.CreateDirectory(tempDir);
                   }
                   try
                   {
                       log.Info("解压更新包");
                       //解压
                       FileUtil.UnZipFile(downloadPath, tempDir);
                       log.Info("解压更新包完成");
                       //文件替换处理
                       var tempAppDir = Path.Combine(tempDir, @"App\");
                       if (Directory.Exists(tempAppDir))
                       {
                           var newAppDirParentDir = new DirectoryInfo(appUpdateInfo.appDir).Parent.FullName;

                           log.Info($"开始拷贝目录：{tempAppDir}至{newAppDirParentDir}");
                           FileUtil.CopyDirectory(tempAppDir, newAppDirParentDir, (double progress) =>
                           {
                               //下载文件推送到新版本更新
                               UpdateProgressStatus((int)(progress / 2) + 50, Common_FileCopy + ":");
                           });

                           //处理本地配置文件
                           var oldConfigFile = Path.Combine(appUpdateInfo.appDir, "config.ini");
                           // Settings move into the new version's folder; a copy failure is logged
                           // and the update continues.
                           var newConfigFile = Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, "config.ini");
                           if (File.Exists(oldConfigFile))
                           {
                               try
                               {
                                   File.Copy(oldConfigFile, newConfigFile, true);
                                   log.Info($"拷贝配置文件：{oldConfigFile}至{newConfigFile}");
                               }
                               catch (Exception ee)
                               {
                                   log.Info(ee, "拷贝配置文件失败");
                               }
                           }
                            var oldbrandFile = Path.Combine(appUpdateInfo.appDir, "brand.ini");
                            var newbrandFile = Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, "brand.ini");
                            // When the old install has no brand.ini, any brand.ini shipped in the
                            // new version is deleted, so the new install stays unbranded as well.
                            if (File.Exists(oldbrandFile))
                            {
                                try
                                {
                                    File.Copy(oldbrandFile, newbrandFile, true);
                                    log.Info($"拷贝brand.ini文件：{oldbrandFile}至{newbrandFile}");
                                }
                                catch (Exception ee)
                                {
                                    log.Info(ee, "拷贝brand.ini文件失败");
                                }
                            }
                            else{
                                //默认品牌信息文件不存在，则删除升级安装目录下配置；
                                if (File.Exists(newbrandFile))
                                    File.Delete(newbrandFile);
                            }
                        }
                       //处理图标
                       if (Environment.Is64BitOperatingSystem)
                       {
                           // On 32-bit systems icons are replaced later, after the core package is
                           // installed.
                           IconReplace();
                       }
                       UpdateProgressStatus(100, Common_FileCopy + ":");
                   }
                   catch (Exception ex)
                   {
                       // Any extraction or copy error is logged, shown in a message box, and stops
                       // the update without launching anything.
                       log.Info(ex, "更新失败");
                       MessageBox.Show(ex.Message);
                       return false;
                   }
                   return true;
               });
            if (updateSucceeded)
            {
                if (Environment.Is64BitOperatingSystem)
                {
                    log.Info("更新完成");
                    //启动新版本程序
                    var newAppDirParentDir = new DirectoryInfo(appUpdateInfo.appDir).Parent.FullName;
                    // The executable started is the one in the parent folder, not in appDir or the
                    // new version folder, with that parent as working directory.
                    var executeFile = Path.Combine(newAppDirParentDir, appUpdateInfo.callExeName + ".exe");
                    log.Info("启动程序:" + executeFile);
                    Process.Start(new ProcessStartInfo(executeFile) { UseShellExecute = true, WorkingDirectory = newAppDirParentDir });

                    // Cleanup compares against the pre-update version, so both the current and the
                    // new folder survive; the exit then ends any remaining background work.
                    OldVersionClear();
                    Environment.Exit(-1);
                }
                else
                {
                    // 32-bit systems need an extra core package, downloaded from a fixed address
                    // into Core.zip; its completion handler finishes the update.
                    var localcurl = Path.Combine(appUpdateInfo.appDir, "NewTools", "curl.exe");
                    FileDownloadUtil client2 = new FileDownloadUtil("https://downloads.updates.example/Core-32.zip", Environment.CurrentDirectory, "Core.zip", Guid.NewGuid().ToString(), localcurl);
                    client2.ProgressChanged += UpdateProgressCore;
                    client2.DownloadFinish += Client_DownloadCoreFileCompleted;
                    client2.Download();
                }
            }
        }
        //内核下载完成
        private async void Client_DownloadCoreFileCompleted(bool isSuccess, string downloadPath, string fileId, string msg = null)
        {
            if (!isSuccess)
            {
                UpdateProgressStatus(0, Common_KernelDownFail + ".");
                return;
            }
            log.Info("内核下载完成.");
            Task.Run(() =>
            {
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(100);
                    UpdateProgressStatus(i, "内核拷贝:");
                }
            });
            var updateSucceeded = await Task.Run(() =>
            {
                //解压文件
                var curDir = Environment.CurrentDirectory;

                // A separate tempCore folder keeps the core files apart from the main package
                // extracted into temp.
                var tempDir = Path.Combine(curDir, "tempCore");
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                try
                {
                    log.Info("解压更新包");
                    //解压
                    FileUtil.UnZipFile(downloadPath, tempDir);
                    log.Info("解压更新包完成");
                    //文件替换处理
                    var tempAppDir = tempDir+ "\\";
                    if (Directory.Exists(tempAppDir))
                    {
                        var newAppDirParentDir = new DirectoryInfo(appUpdateInfo.appDir).Parent.FullName;
                        // Unlike the main package, the whole extracted tree goes into the new
                        // version's Core folder, created if missing.
                        newAppDirParentDir = Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, "Core");
                        if (!Directory.Exists(newAppDirParentDir))
                        {
                            Directory.CreateDirectory(newAppDirParentDir);
                        }

                        log.Info($"开始拷贝目录：{tempAppDir}至{newAppDirParentDir}");
                        FileUtil.CopyDirectory(tempAppDir, newAppDirParentDir, (double progress) =>
                        {
                            //下载文件推送到新版本更新
                            UpdateProgressStatus((int)(progress / 2) + 50, "内核拷贝:");
                        });
                    }
                    // This handler is only reached on 32-bit systems, so icons are replaced here
                    // without a check.
                    IconReplace();
                    UpdateProgressStatus(100, "内核拷贝:");
                }
                catch (Exception ex)
                {
                    log.Info(ex, "更新失败");
                    MessageBox.Show(ex.Message);
                    return false;
                }
                return true;
            });
            if (updateSucceeded)
            {
                log.Info("更新完成");
                
                var newAppDirParentDir = new DirectoryInfo(appUpdateInfo.appDir).Parent.FullName;
                var executeFile = Path.Combine(newAppDirParentDir, appUpdateInfo.callExeName + ".exe");
                log.Info("启动程序:" + executeFile);
                // Same launch, cleanup and exit sequence as the 64-bit path of the main download.
                Process.Start(new ProcessStartInfo(executeFile) { UseShellExecute = true, WorkingDirectory = newAppDirParentDir });

                OldVersionClear();
                Environment.Exit(-1);
            }
        }

        /// <summary>
        /// 替换图标
        /// </summary>
        private void IconReplace()
        {
            try
            {
                log.Info("iconPath:" + appUpdateInfo.iconPath);
                // Icons are replaced only when iconPath is set and that file exists relative to
                // appDir; otherwise nothing happens.
                if (!string.IsNullOrWhiteSpace(appUpdateInfo.iconPath) && File.Exists(Path.Combine(appUpdateInfo.appDir, appUpdateInfo.iconPath)))
                {
                    // The same icon is applied to four executables in turn; one try block covers
                    // them all, so a failure on one skips the rest and is only logged.
                    var newAppDirParentDir = new DirectoryInfo(appUpdateInfo.appDir).Parent.FullName;
                    var newAppExePath = Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, appUpdateInfo.callExeName + ".exe");
                    var iconPath=Path.Combine(appUpdateInfo.appDir, appUpdateInfo.iconPath);
                    //替换文件图标
                    TaskbarIconReplace.ReplaceTaskbarIcon(newAppExePath, iconPath);

                    //为了解决极速版切换到浏览器时，exe名和应用名称/图标不符，但是我们应用又是用的浏览器exe；所以做此逻辑；
                    TaskbarIconReplace.ReplaceTaskbarIcon(Path.Combine(newAppDirParentDir, "mainclient.exe"), iconPath);
                    TaskbarIconReplace.ReplaceTaskbarIcon(Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, "Core", "mainclient.exe"), iconPath);

                    //处理报错的文件图标
                    TaskbarIconReplace.ReplaceTaskbarIcon(Path.Combine(newAppDirParentDir, appUpdateInfo.updateInfo.version, "Clearup.exe"), iconPath);
                    log.Info("替换图标:成功");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                log.Info($"替换图标:{ex}");
            }
        }

        /// <summary>
        /// 旧版本清理
        /// </summary>
        private void OldVersionClear()
        {
            var dirs = new DirectoryInfo(appUpdateInfo.appDir).Parent.GetDirectories();
            if (!(dirs is null))
            {
                var curVersion = appUpdateInfo.currentVersion;
                foreach (var dir in dirs)
                {
                    try
                    {
                        Version tmpVersion = null;
                        Version.TryParse(dir.Name, out tmpVersion);
                        if (tmpVersion != null && tmpVersion < curVersion)
                        {
                            dir.Delete(true);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Info(ex, "目录清理失败;" + dir.FullName);
                        continue;
                    }
                }
            }
        }

        /// <summary>
        /// 下载进度
        /// </summary>
        /// <param name="progress"></param>
        private void UpdateProgress(int progress, string fileId)
        {
            // fileId is ignored; only the label tells main download progress apart from core
            // progress.
            UpdateProgressStatus(progress, Common_FileDownload + ":");
        }

        private void UpdateProgressCore(int progress, string fileId)
        {
            UpdateProgressStatus(progress, Common_KernelDownload + ":");
        }

        private void UpdateProgressStatus(int percentage, string statusContent)
        {
            // Invoke runs synchronously on the UI thread, so background callers wait until the
            // controls are updated and status changes keep their order.
            this.Dispatcher.Invoke(() =>
            {
                this.progress_txt.Text = statusContent;
                this.progress_value.Text = string.Format("{0}%", percentage);
                this.progress.Value = percentage;
            });
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Ends the process at once, abandoning any download, extraction or copy still in
            // progress.
            Environment.Exit(0);
        }
    }
}
