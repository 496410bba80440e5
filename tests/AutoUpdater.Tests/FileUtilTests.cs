/*
 * Checks that FileUtil unpacks a zip and copies its App folder over an install folder. The nested
 * files must land in matching subfolders, an existing file must be overwritten, and the progress
 * callback must end at 100. It also checks that a file that is not a zip makes UnZipFile throw.
 */
using AutoUpdater.Utiles;
using System;
using System.IO;
using System.IO.Compression;
using Xunit;

namespace AutoUpdater.Tests
{
    public class FileUtilTests
    {
        private readonly string root = Directory.CreateTempSubdirectory("updater").FullName;

        [Fact]
        public void UnzipsAndCopiesTheAppFolderWithProgress()
        {
            // The zip is built from "package", so its entries start with App/.
            var package = Directory.CreateDirectory(Path.Combine(root, "package", "App", "2.0.0.0", "lib")).FullName;
            // Going up two levels from lib puts Main.exe directly in App.
            File.WriteAllText(Path.Combine(package, "..", "..", "Main.exe"), "launcher");
            File.WriteAllText(Path.Combine(package, "core.dll"), "core");
            var zipPath = Path.Combine(root, "update.zip");
            ZipFile.CreateFromDirectory(Path.Combine(root, "package"), zipPath);
            var installDir = Directory.CreateDirectory(Path.Combine(root, "install")).FullName;
            // An older Main.exe already exists, so the test shows that copying replaces it.
            File.WriteAllText(Path.Combine(installDir, "Main.exe"), "old");

            FileUtil.UnZipFile(zipPath, Path.Combine(root, "temp"));
            double lastPercent = 0;
            FileUtil.CopyDirectory(Path.Combine(root, "temp", "App"), installDir, percent => lastPercent = percent);

            Assert.Equal("launcher", File.ReadAllText(Path.Combine(installDir, "Main.exe")));
            Assert.Equal("core", File.ReadAllText(Path.Combine(installDir, "2.0.0.0", "lib", "core.dll")));
            Assert.Equal(100, lastPercent);
        }

        [Fact]
        public void DamagedZipThrows()
        {
            var zipPath = Path.Combine(root, "update.zip");
            File.WriteAllText(zipPath, "not a zip");

            // Any exception type is accepted; only that extraction fails.
            Assert.ThrowsAny<Exception>(() => FileUtil.UnZipFile(zipPath, Path.Combine(root, "temp")));
        }
    }
}
