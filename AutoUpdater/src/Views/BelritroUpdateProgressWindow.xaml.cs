/*
 * Runs the whole update as soon as the window is built. Start closes other copies of the main
 * program and the main process, then downloads the package URL into memory. When the download
 * completes, the bytes are saved as update.zip in the current directory and extracted into temp.
 * The old top-level dlls and exes outside a whitelist are deleted, temp\App\ is copied over the
 * install directory, and the exe icon is replaced. CheckFiles then compares MD5 hashes and
 * recopies any mismatch. If every file checks out, the main exe is relaunched and the window
 * closes. Worker threads update progress through UpdateProgressStatus.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Runtime.InteropServices;
using AutoUpdater.Models;
using ICSharpCode.SharpZipLib.Zip;
using AutoUpdater.Utils;

namespace AutoUpdater.Views
{
    public partial class BelritroUpdateProgressWindow : Window
    {
        private static NLog.ILogger log = NLog.LogManager.GetCurrentClassLogger();

        private UpdateConfig appUpdateInfo;

        public BelritroUpdateProgressWindow(UpdateConfig appUpdateInfo)
        {
            InitializeComponent();
            this.appUpdateInfo = appUpdateInfo;
            Title = this.appUpdateInfo.callExeName;
            CrlCustom.AutoPlayInterval = TimeSpan.FromSeconds(3);
            // Start runs on this thread until its first await, so the constructor returns while
            // processes are closed on a worker thread.
            Start();

        }



        private async void Start()
        {
            log.Info("开始更新");
            // Awaiting makes sure the old processes are gone before the download starts.
            await CloseProcess();
            string path = appUpdateInfo.updateInfo.url;
            WebClient client = new WebClient();
            client.DownloadProgressChanged += UpdateProgress;
            client.DownloadDataCompleted += Client_DownloadDataCompleted;
            // The call returns at once. The whole package is kept in memory and handed over as a
            // byte array in DownloadDataCompleted.
            client.DownloadDataAsync(new Uri(path));
        }

        /// <summary>
        /// 关闭主程序
        /// </summary>
        /// <returns></returns>
        private Task<bool> CloseProcess()
        {
            log.Info("开始关闭主进程");
            return Task.Run(() =>
            {
                // Processes are matched by name without the .exe extension, which is why
                // callExeName carries none.
                Process[] processes = Process.GetProcessesByName(appUpdateInfo.callExeName);
                if (processes.Length > 0)
                {
                    UpdateProgressStatus( 0, "更新初始化:");
                    double i = 0;
                    foreach (Process process in processes)
                    {
                        // The process with mainProcessId is skipped here so KillMainProcess can
                        // ask it to close first.
                        if (process.Id != appUpdateInfo.mainProcessId)
                        {
                            log.Info($"开始{process.Id}-{process.ProcessName}关闭主进程");
                            if (!process.HasExited)
                            {
                                process.Kill();
                            }
                            i++;
                            // The count includes the skipped main process, so with 3 matches of
                            // which one is the main process the bar shows 33 and then 66.
                            int percent = (int)((i / processes.Length) * 100);
                            UpdateProgressStatus(percent, "更新初始化:");
                        }
                    }
                }

                // Runs after the other copies are killed; the task always returns true.
                KillMainProcess();
                return true;
            });
        }
        /// <summary>
        /// Win32 message that asks a window to close.
        /// </summary>
        public const int WM_CLOSE = 0x0010;

        /// <summary>
        /// SendMessage waits until the target window has handled the message.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        public static extern int SendMessage(
        IntPtr hWnd, // handle to destination window
        int Msg, // message
        int wParam, // first message parameter
        int lParam // second message parameter
        );

        /// <summary>
        /// 主进程处理
        /// </summary>
        private void KillMainProcess()
        {
            try
            {
                // 0 means no main process id was supplied, so nothing is closed.
                if (appUpdateInfo.mainProcessId != 0)
                {
                    // GetProcessById throws when no process has this id, and the catch below
                    // writes it to the console, so a main process that already exited ends this
                    // step quietly.
                    var process = Process.GetProcessById(appUpdateInfo.mainProcessId);
                    if (null == process) return;

                    // Asking the main window to close lets the program shut down itself. It gets 3
                    // seconds before it is killed.
                    SendMessage(process.MainWindowHandle, WM_CLOSE, 0, 0);
                    process.WaitForExit(3000);
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e); 
            }
        }

        /// <summary>
        /// 文件清理
        /// </summary>
        private void FileClean()
        {
            try
            {
                // Only these names survive. List.Contains compares case-sensitively, so a
                // differently cased name is deleted.
                var whiteList = new List<string>() { "HVMRun64.dll", "HVMRuntm.dll", "unins000.data", "unins000.exe" };
                // Only the top level of appDir is searched and only .dll and .exe files. Files in
                // subfolders and with other extensions stay.
                var dlls = Directory.GetFiles(appUpdateInfo.appDir, "*.dll");
                var exes = Directory.GetFiles(appUpdateInfo.appDir, "*.exe");
                foreach (var file in dlls)
                {
                    string fileName = Path.GetFileName(file);
                    if (!whiteList.Contains(fileName))
                    {
                        // Each delete has its own try, so a locked file is logged and the rest are
                        // still removed.
                        try
                        {
                            log.Info("清理" + file);
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            log.Info(e, "清理" + file + ",失败");
                            Console.WriteLine(e);
                        }

                    }
                }

                foreach (var file in exes)
                {
                    string fileName = Path.GetFileName(file);
                    if (!whiteList.Contains(fileName))
                    {
                        try
                        {
                            log.Info("清理" + file);
                            File.Delete(file);
                        }
                        catch (Exception e)
                        {
                            log.Info(e, "清理" + file + ",失败");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.Info(e, "文件清理异常");
                Console.WriteLine(e);
            }
        }


        private async void Client_DownloadDataCompleted(object sender, DownloadDataCompletedEventArgs e)
        {
            log.Info("更新包下载完成.");
            // This loop is not awaited. It moves the bar from 0 to 49 in 100 ms steps while
            // extraction runs, and the copy callback later maps real progress into 50 to 100.
            Task.Run(() =>
            {
                //50次0.1秒, 5秒进度条走完
                for (int i = 0; i < 50; i++)
                {
                    Thread.Sleep(100);
                    UpdateProgressStatus(i, "文件拷贝:");
                }
            });
            // The file work runs on a worker thread. It returns false after showing the error, and
            // true when every step completed.
            if (await Task.Run(() =>
            {
                try
                {
                    // Reading Result throws when the download failed or was cancelled, so that
                    // case lands in the catch below.
                    var result = e.Result;
                    // update.zip and temp live under the process working directory, and CheckFiles
                    // rebuilds the same path, so both depend on it not changing.
                    var path = Environment.CurrentDirectory;
                    string zipPath = Path.Combine(path, "update.zip");
                    using (BinaryWriter writer = new BinaryWriter(new FileStream(zipPath, FileMode.Create)))
                    {
                        writer.Write(result);
                        writer.Flush();
                    }

                    string filePath = Path.Combine(path, "temp");
                    // An existing temp folder is reused and not emptied before extraction.
                    if (!Directory.Exists(filePath))
                    {
                        Directory.CreateDirectory(filePath);
                    }
                    log.Info("解压更新包");
                    UnZipFile(zipPath, filePath);
                    log.Info("解压更新包完成");
                    // Only the package's App\ subfolder is installed. FileClean runs only when it
                    // exists, so old files are deleted only when replacements are at hand.
                    string subAppPath = Path.Combine(filePath, @"App\");
                    if (Directory.Exists(subAppPath))
                    {
                        FileClean();
                        log.Info("开始拷贝目录：" + subAppPath + "至" + appUpdateInfo.appDir);

                        CopyDirectory(subAppPath, appUpdateInfo.appDir, (progress) =>
                        {
                            // The cast binds before the division: progress 37.5 becomes 37, then
                            // 18, then 68, and 100 maps to 100.
                            UpdateProgressStatus((int)progress / 2 + 50, "文件拷贝:");//50%-100%
                        });
                    }

                    // Runs after copying so the icon is written into the new exe.
                    IconReplace();
                    UpdateProgressStatus(100, "文件拷贝:");
                }
                catch (Exception ee)
                {
                    log.Info(ee, "更新失败");
                    MessageBox.Show(ee.Message);
                    return false;
                }

                return true;
            }))
            {
                // When any file could not be verified or recopied, the user is told and the
                // program is not relaunched.
                if(!await CheckFiles())
                {
                    MessageBox.Show("更新失败，请到官网下载最新安装程序安装。");
                    return;
                }
                log.Info("更新完成");
                // UseShellExecute with the install directory as working directory makes relative
                // paths in the relaunched program resolve there.
                Process.Start(new ProcessStartInfo(Path.Combine(appUpdateInfo.appDir, appUpdateInfo.callExeName + ".exe")) { UseShellExecute = true, WorkingDirectory = appUpdateInfo.appDir });
                Close();
            }
        }
        /// <summary>
        /// 更新完成对文件进行校验，不一致的文件重新拷贝
        /// </summary>
        /// <returns></returns>
        private Task<bool> CheckFiles()
        {
            UpdateProgressStatus(0,"文件校验:");
            return Task.Run(() =>
            {

                // The trailing backslash marks App as a directory for MakeRelativePath. Without it
                // the results would start with "App/".
                string tempAppDir = Path.Combine(Environment.CurrentDirectory, "temp", @"App\");
                var files = Directory.GetFiles(tempAppDir, "*", SearchOption.AllDirectories);
                var count = 0.0;
                var allSuccess = true;
                foreach (var file in files)
                {
                    count++;
                    try
                    {
                        var relativePath = MakeRelativePath(tempAppDir, file);
                        var targetFile = Path.Combine(appUpdateInfo.appDir, relativePath);
                        // An existing target is recopied only when its MD5 differs. A missing
                        // target is copied fresh, and a missing target folder makes the copy
                        // throw.
                        if (File.Exists(targetFile))
                        {
                            var tempMd5 = SafeUtil.GetMD5HashFromFile(file);
                            var targetMd5 = SafeUtil.GetMD5HashFromFile(targetFile);
                            if (tempMd5 != targetMd5)
                            {
                                log.Info("文件" + file + "校验失败,正在尝试修复");
                                File.Copy(file, targetFile, true);
                                log.Info("文件" + file + "修复成功");
                            }
                            else
                            {
                                log.Info("文件" + file + "校验成功");
                            }

                        }
                        else
                        {
                            File.Copy(file, targetFile);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Info(e, "文件:" + file + "更新失败" );
                        allSuccess = false;
                    }
                    finally
                    {
                        // Runs in finally so failed files still advance the bar; with 8 files, the
                        // third gives 37.
                        var percent = count / files.Length;
                        UpdateProgressStatus((int)(percent * 100), "文件校验:");
                    }
                }

                return allSuccess;
            });
        }

        /// <summary>
        /// 替换托盘图标
        /// </summary>
        private void IconReplace()
        {
            try
            {

                // iconPath is taken relative to appDir, and replacement is skipped when it is
                // blank or the file is missing.
                if (!string.IsNullOrWhiteSpace(appUpdateInfo.iconPath) && File.Exists(Path.Combine(appUpdateInfo.appDir, appUpdateInfo.iconPath)))
                {
                    string srcExeFile = Path.Combine(appUpdateInfo.appDir, appUpdateInfo.callExeName + ".exe");
                    string srcIconFile = Path.Combine(appUpdateInfo.appDir, appUpdateInfo.iconPath);
                    TaskbarIconReplace.ReplaceTaskbarIcon(srcExeFile, srcIconFile);
                }
            }
            catch (Exception e)
            {
                // Errors are only written to the console, so a failed icon change does not fail
                // the update.
                Console.WriteLine(e);
            }
        }
        //对一个目录里的文件或者文件夹进行复制操作  
        //sourceDirName表示源路径，destDirName目标路径  
        private static void CopyDirectory(string sourceDirName, string destDirName)
        {
            //如果目标路径不存在,则创建目标路径  
            try
            {
                if (!Directory.Exists(destDirName))
                {
                    Directory.CreateDirectory(destDirName);
                    //如果权限不够,会抛出异常,文件夹可以存在; 再次运行就可以  
                    File.SetAttributes(destDirName, File.GetAttributes(sourceDirName));
                }

                // Paths below are joined by string concatenation, so a trailing separator is
                // ensured first.
                if (destDirName[destDirName.Length - 1] != Path.DirectorySeparatorChar)
                {
                    destDirName = destDirName + Path.DirectorySeparatorChar;
                }

                string[] files = Directory.GetFiles(sourceDirName);
                foreach (string file in files)
                {
                    File.Copy(file, destDirName + Path.GetFileName(file), true);
                    File.SetAttributes(destDirName + Path.GetFileName(file), FileAttributes.Normal);
                    //如果没有权限则会抛出异常!!!  
                }

                string[] dirs = Directory.GetDirectories(sourceDirName);
                foreach (string dir in dirs)
                {
                    // Recurses into each subfolder, creating it under the destination on the way.
                    CopyDirectory(dir, destDirName + Path.GetFileName(dir));
                }
            }
            catch (Exception e)
            {
                // Any error ends the copy at this level and is shown to the user.
                MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// 复制文件并进行进度条处理
        /// </summary>
        /// <param name="sourceDirName"></param>
        /// <param name="destDirName"></param>
        /// <param name="progressAction"></param>
        private static void CopyDirectory(string sourceDirName, string destDirName, Action<double> progressAction)
        {
            // A file that fails to copy is shown to the user and skipped without a progress
            // callback, so the percentage jumps at the next file. Errors outside the loop, such as
            // a missing source, go to the console.
            try
            {
                string[] files = Directory.GetFiles(sourceDirName, "*", SearchOption.AllDirectories);
                var count = 0.0;
                foreach (string file in files)
                {
                    count++;
                    // The base path ends with a separator, so results are relative to the App
                    // folder itself.
                    string relativePath = MakeRelativePath(sourceDirName, file);
                    string destFile = Path.Combine(destDirName, relativePath);
                    var percent = (count / files.Length);

                    string targetDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    try
                    {
                        log.Info("拷贝文件：" + file + "至" + destFile);
                        File.Copy(file, destFile, true);
                        File.SetAttributes(destFile, FileAttributes.Normal);
                    }
                    catch (Exception e)
                    {
                        log.Info(e, "拷贝文件：" + file + "失败");
                        MessageBox.Show(e.Message);
                        continue;
                    }
                    progressAction((percent) * 100);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
            }
        }
        #region 计算文件路径差异
        /// <param name="fromPath">基路径</param>
        /// <param name="toPath">对比路径</param>
        /// <returns></returns>
        public static string MakeRelativePath(string fromPath, string toPath)
        {
            // An empty string also throws ArgumentNullException, not only null.
            if (string.IsNullOrEmpty(fromPath))
            {
                throw new ArgumentNullException("fromPath");
            }

            if (string.IsNullOrEmpty(toPath))
            {
                throw new ArgumentNullException("toPath");
            }

            // Both paths must be absolute, because Uri throws UriFormatException for a relative
            // path.
            var fromUri = new Uri(fromPath);
            Uri toUri = new Uri(toPath);

            if (fromUri.Scheme != toUri.Scheme) { return toPath; } // path can't be made relative.

            // MakeRelativeUri escapes characters, so from C:\a\App\ to C:\a\App\lib\x y.dll gives
            // lib/x%20y.dll, which unescapes to lib/x y.dll.
            string relativePath = Uri.UnescapeDataString(fromUri.MakeRelativeUri(toUri).ToString());

            if (toUri.Scheme.Equals("file", StringComparison.InvariantCultureIgnoreCase))
            {
                // File URIs use forward slashes, so lib/x y.dll becomes lib\x y.dll here.
                relativePath = relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
            }

            return relativePath;
        }

        #endregion

        //解压zip包
        private static void UnZipFile(string zipFilePath, string targetDir)
        {
            // Exceptions propagate, and the caller's catch turns them into a failed update.
            FastZip f = new FastZip(new FastZipEvents());
            f.ExtractZip(zipFilePath, targetDir, "");
        }


        private void UpdateProgress(object sender, DownloadProgressChangedEventArgs e)
        {
            UpdateProgressStatus(e.ProgressPercentage, "文件下载:");
        }
        /// <summary>
        /// 跟新进度条
        /// </summary>
        /// <param name="percentage"></param>
        /// <param name="statusContent"></param>
        private void UpdateProgressStatus(int percentage, string statusContent)
        {
            // Invoke blocks the calling worker thread until the controls are updated, and runs
            // inline when already on the UI thread, so any thread can call this.
            this.Dispatcher.Invoke(() =>
            {
                progress_txt.Text = statusContent;
                progress_value.Text = string.Format("{0}%", percentage);
                progress.Value = percentage;
            });
        }
        /// <summary>
        /// 退出应用程序
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Ends the whole process at once, including any update still running.
            Environment.Exit(0);
        }
    }
}
