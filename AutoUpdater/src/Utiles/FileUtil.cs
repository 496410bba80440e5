/*
 * Static file helpers used during an update: one extracts a zip archive and one copies a directory
 * tree with per-file progress. Both let exceptions propagate to the caller.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.IO;

namespace AutoUpdater.Utiles
{
    public class FileUtil
    {
        /// <summary>
        /// 解压zip包，失败时抛出异常，由调用方处理
        /// </summary>
        /// <param name="zipFilePath">zip文件路径</param>
        /// <param name="targetDir">解压目录</param>
        public static void UnZipFile(string zipFilePath, string targetDir)
        {
            FastZip f = new FastZip(new FastZipEvents());
            f.ExtractZip(zipFilePath, targetDir, "");
        }

        /// <summary>
        /// 复制目录下的所有文件（覆盖），每复制一个文件回调一次进度（0-100）
        /// </summary>
        /// <param name="sourceDirName">源路径</param>
        /// <param name="destDirName">目标路径</param>
        /// <param name="progressAction">进度回调</param>
        public static void CopyDirectory(string sourceDirName, string destDirName, Action<double> progressAction)
        {
            // The file list is taken once before copying, and subfolders are flattened into one
            // list of files.
            string[] files = Directory.GetFiles(sourceDirName, "*", SearchOption.AllDirectories);
            var count = 0.0;
            foreach (string file in files)
            {
                count++;
                // The relative path keeps the subfolder layout, so src\lib\a.dll becomes
                // dest\lib\a.dll.
                string destFile = Path.Combine(destDirName, Path.GetRelativePath(sourceDirName, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                File.Copy(file, destFile, true);
                // Setting Normal clears attributes such as read-only copied from the source.
                File.SetAttributes(destFile, FileAttributes.Normal);
                // With 4 files the callback gets 25, 50, 75 and 100; an empty source gives no
                // callback.
                progressAction(count / files.Length * 100);
            }
        }
    }
}
