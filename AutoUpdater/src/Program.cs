/*
 * Entry point of the updater process: it decodes an update configuration passed as the first
 * argument, lets only one updater per target application run, reads the installed version, sets
 * the UI language, and then either shows an update window or installs silently. Installed versions
 * live in version-named folders beside the application directory, and once the update run ends,
 * older ones are deleted, except on the older-window path. Logging goes to a daily file configured
 * before anything else runs.
 */
using AutoUpdater.Models;
using AutoUpdater.Utiles;
using AutoUpdater.Views;
using Microsoft.Win32;
using Newtonsoft.Json;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace AutoUpdater;
internal class Program
{
    /// <summary>
    /// Kept in a static field so the named mutex acquired by CheckRunning stays owned for the whole
    /// process lifetime.
    /// </summary>
    private static Mutex mutex = null;
    private static Logger log = LogManager.GetCurrentClassLogger();

    [STAThread]
    private static void Main(string[] args)
    {
        // Without the encoded configuration there is nothing to update, so the process exits
        // silently, before logging is even configured.
        if (args == null || args.Length == 0)
        {
            return;
        }
        //初始化日志配置
        InitializeLogConfig();
        // args[0] must be Base64 of UTF-8 JSON for UpdateConfig; invalid Base64 or JSON throws
        // here and ends the process.
        var updateConfigJson = Encoding.UTF8.GetString(Convert.FromBase64String(args[0]));
        var updateConfig = JsonConvert.DeserializeObject<UpdateConfig>(updateConfigJson);
        CheckRunning(updateConfig.callExeName);
        

        var versionInfo = FileVersionInfo.GetVersionInfo(Path.Combine(updateConfig.appDir, updateConfig.callExeName + ".exe"));
        
        // new Version throws if the target executable has no parseable FileVersion, e.g. a missing
        // or non-numeric value.
        var clientVersion = new Version(versionInfo.FileVersion);

        updateConfig.currentVersion = clientVersion;
        App app = new();
        // Loads the application resources, including the merged language dictionaries that
        // SetLanguage needs before it can switch.
        app.InitializeComponent();

        //读取Ini文件里边的语言，实现切换语言
        SetLanguage(updateConfig.appDir);

        if (clientVersion <= new Version("1.9.9.0")
            && string.Equals(updateConfig.callExeName, "mainclient", StringComparison.CurrentCultureIgnoreCase))
        {
            //老版本升级显示样式
            app.Run(new BelritroUpdateWindow(updateConfig));
            return;
        }
        else
        {
            // A silent update shows no window, so app.Run is never called on this path.
            if (updateConfig.updateInfo.isSilentUpdate)
            {
                //静默更新
                SilentUpdate(updateConfig);
            }
            else
            {
                app.Run(new BelritroUpdateWindowV3(updateConfig));
            }
        }
        // app.Run blocks until the application shuts down, so cleanup runs after the window closes
        // or the silent update ends, comparing against the version read before updating.
        OldVersionClear(updateConfig);
    }
    private static void SetLanguage(string path)
    {
        try
        {
            string iniPath = Path.Combine(path, "Language.ini");
            string sectionName = "LanguageSettings";
            string keyName = "Language";
            string defaultString = "chinese";
            // A missing Language.ini yields "" from ReadIniData, which selects Chinese below.
            string value = OperateIniFile.ReadIniData(sectionName, keyName, defaultString, iniPath);
            // Any value containing "en" selects English, e.g. "english" gives en_US while the
            // default "chinese" gives zh_CN; errors are swallowed and leave the language
            // unchanged.
            if (value.Contains("en"))
                LanguageHelper.SwitchLanguage("en_US");
            else
                LanguageHelper.SwitchLanguage("zh_CN");
        }
        catch { }
        
    }
    /// <summary>
    /// Downloads the package to update.zip in the current directory, extracts it into temp and
    /// copies its App folder into the parent of appDir; every failure is logged and swallowed, so
    /// Main goes on to cleanup either way.
    /// </summary>
    private static void SilentUpdate(UpdateConfig updateConfig)
    {
        log.Info("开始静默更新");
        try
        {
            using WebClient client = new WebClient();
            var url = updateConfig.updateInfo.url;
            var curDir = Environment.CurrentDirectory;
            var zipPath = Path.Combine(curDir,"update.zip");
            log.Info("下载更新文件...");
            client.DownloadFile(url, zipPath);
            log.Info("文件下载成功：" + zipPath);
            var tempDir = Path.Combine(curDir, "temp");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            log.Info("解压更新包");
            //解压
            FileUtil.UnZipFile(zipPath, tempDir);
            log.Info("解压更新包完成");
            //文件替换处理
            var tempAppDir = Path.Combine(tempDir, @"App\");
            if (Directory.Exists(tempAppDir))
            {
                var newAppDirParentDir = new DirectoryInfo(updateConfig.appDir).Parent.FullName;

                log.Info($"开始拷贝目录：{tempAppDir}至{newAppDirParentDir}");
                FileUtil.CopyDirectory(tempAppDir, newAppDirParentDir, (double progress) =>
                {
                    log.Info($"文件拷贝:{progress}%");
                });

                //处理本地配置文件
                var oldConfigFile = Path.Combine(updateConfig.appDir, "config.ini");
                // The carried-over config goes into the new version's folder beside appDir; if the
                // copy did not create that folder, File.Copy fails and only a log entry results.
                var newConfigFile = Path.Combine(newAppDirParentDir, updateConfig.updateInfo.version, "config.ini");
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
            }
        }
        catch (Exception ex)
        {
           
            log.Info(ex, "更新失败");
        }

    }
    public static void ChangeDesktopIconPath(string shortcutName, string newIconPath)
    {
        try
        {
            // 获取公共桌面路径
            string commonDesktopPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            // 构造注册表路径，这里假设快捷方式直接位于公共桌面上
            string registryPath = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Desktop\NameSpace\" + commonDesktopPath.Replace("\\", "\\\\") + @"\" + shortcutName;

            // 打开注册表键
            using (RegistryKey key = Registry.ClassesRoot.OpenSubKey(registryPath, true))
            {
                // OpenSubKey returns null for a missing key; results and errors are only written
                // to the console.
                if (key != null)
                {
                    // 修改默认图标路径
                    key.SetValue("DefaultIcon", newIconPath, RegistryValueKind.String);
                    Console.WriteLine($"图标路径已成功更改为: {newIconPath}");
                }
                else
                {
                    Console.WriteLine($"无法找到快捷方式 '{shortcutName}' 在注册表中的对应项。");
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"更改图标路径时发生错误: {ex.Message}");
        }
    }
    /// <summary>
    /// 旧版本清理
    /// </summary>
    private static void OldVersionClear(UpdateConfig updateConfig)
    {
        var dirs = new DirectoryInfo(updateConfig.appDir).Parent.GetDirectories();
        if (!(dirs is null))
        {
            var curVersion = updateConfig.currentVersion;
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
                    // A locked or undeletable folder is logged and the loop moves on to the next
                    // one.
                    log.Info(ex, "目录清理失败;" + dir.FullName);
                    continue;
                }
            }
        }
    }
    /// <summary>
    /// 检索该程序是否已经运行
    /// </summary>
    /// <param name="appName">程序集名称</param>
    private static void CheckRunning(string appName)
    {
        bool createNew;
        // Requests initial ownership of a mutex named after the target application plus
        // "_AutoUpdate"; if it already existed, another updater for that application is running
        // and this one exits with code 1.
        mutex = new Mutex(true, appName + "_AutoUpdate", out createNew);
        if (!createNew)
        {
            Environment.Exit(1);
        }
    }


    /// <summary>
    /// 初始化日志配置
    /// </summary>
    private static void InitializeLogConfig()
    {
        var config = new LoggingConfiguration();

        // 定义布局格式
        var layout = @"Logger：${logger}${newline}" +
                         @"Date：${longdate} Level：${uppercase:${level}}${newline}" +
                         @"Message：${message} ${newline}" +
                         @"${onexception:Exception：${exception:format=toString}${newline}}";

        // 定义日志文件名，包括日期
        var currentDateTime = DateTime.Now;
        // The date is fixed at startup, so one run logs to a single file even across midnight.
        var logFileName = Path.Combine("logs", $"update.{currentDateTime:yyyy-MM-dd}.log");

        // 定义文件目标，绑定到具体的文件名
        var fileTarget = new FileTarget
        {
            FileName = logFileName,
            Name = "logfile",
            Layout = Layout.FromString(layout)
        };

        // 添加规则
        config.LoggingRules.Add(new LoggingRule("*", LogLevel.Debug, fileTarget));

        // 初始化并应用配置
        LogManager.Configuration = config;
    }
}
