using AutoUpdater.Models;
using AutoUpdater.Utiles;
using System;
using System.IO;
using System.Reflection;
using Xunit;

namespace AutoUpdater.Tests
{
    public class SilentUpdateTests
    {
        [Fact]
        public void UnreachableAddressLeavesTheInstalledVersionAlone()
        {
            var root = Directory.CreateTempSubdirectory("silent").FullName;
            var appDir = Directory.CreateDirectory(Path.Combine(root, "install", "1.0.0.0")).FullName;
            //静默更新把update.zip和temp放在当前目录
            Environment.CurrentDirectory = root;
            var config = new UpdateConfig
            {
                callExeName = "MyApp",
                appDir = appDir,
                updateInfo = new UpdateInfo { url = new Uri(Path.Combine(root, "missing.zip")).AbsoluteUri, version = "2.0.0.0", isSilentUpdate = true }
            };

            // Reflection is needed because SilentUpdate is non-public and static.
            var program = typeof(FileUtil).Assembly.GetType("AutoUpdater.Program");
            program.GetMethod("SilentUpdate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { config });

            Assert.Equal(new[] { appDir }, Directory.GetDirectories(Path.Combine(root, "install")));
        }
    }
}
