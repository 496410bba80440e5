/*
 * Downloads one URL to saveDir/fileName on the calling thread. When curlPath names an existing
 * file, curl runs as a child process and its progress bar is parsed from standard error. Otherwise
 * HttpClient streams the response to disk. Both paths report whole-number percentages through
 * ReportProgress, which drops repeats. Download turns any exception into a failed DownloadFinish
 * carrying the message; otherwise it raises a successful one. All events are raised on the thread
 * that called Download.
 */
using NLog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace AutoUpdater.Utiles
{
    /// <summary>
    /// 文件下载：有curl时用curl下载（兼容旧系统TLS），否则用HTTP下载
    /// </summary>
    public class FileDownloadUtil
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public delegate void ProgressChangedHandler(int progress, string fileId);
        public delegate void DownloadFinishHandler(bool isSuccess, string downloadPath, string fileId, string msg = null);

        /// <summary>
        /// 下载进度（0-100）
        /// </summary>
        public event ProgressChangedHandler ProgressChanged;
        /// <summary>
        /// 下载完成，失败时isSuccess为false并带失败信息
        /// </summary>
        public event DownloadFinishHandler DownloadFinish;

        private readonly string url;
        private readonly string downloadPath;
        private readonly string fileId;
        private readonly string curlPath;
        /// <summary>
        /// Starts at -1, so the first report, even 0, passes the inequality check in
        /// ReportProgress.
        /// </summary>
        private int lastProgress = -1;

        public FileDownloadUtil(string url, string saveDir, string fileName, string fileId, string curlPath)
        {
            this.url = url;
            this.downloadPath = Path.Combine(saveDir, fileName);
            this.fileId = fileId;
            this.curlPath = curlPath;
        }

        /// <summary>
        /// 同步下载，结果通过DownloadFinish通知
        /// </summary>
        public void Download()
        {
            try
            {
                log.Info("下载文件：" + url + "至" + downloadPath);
                // Curl is used only when the path is non-empty and the file exists; any other
                // value falls back to HTTP.
                if (!string.IsNullOrEmpty(curlPath) && File.Exists(curlPath))
                {
                    CurlDownload();
                }
                else
                {
                    HttpDownload();
                }
            }
            catch (Exception ex)
            {
                // Errors from either path end up here, including the non-zero curl exit thrown in
                // CurlDownload.
                log.Info(ex, "下载失败");
                DownloadFinish?.Invoke(false, downloadPath, fileId, ex.Message);
                return;
            }
            log.Info("下载成功：" + downloadPath);
            // This success event is raised outside the try, so an exception thrown by its handler
            // reaches the caller instead of being reported as a failed download.
            DownloadFinish?.Invoke(true, downloadPath, fileId);
        }

        private void HttpDownload()
        {
            using (var client = new HttpClient())
            using (var response = client.Send(new HttpRequestMessage(HttpMethod.Get, url), HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws here, and Download reports it as a failure.
                response.EnsureSuccessStatusCode();
                // When the server gives no length, total is 0 and no progress is reported, though
                // the file is still written.
                var total = response.Content.Headers.ContentLength ?? 0;
                using (var input = response.Content.ReadAsStream())
                using (var output = new FileStream(downloadPath, FileMode.Create))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        received += read;
                        if (total > 0)
                        {
                            // Multiplying before dividing keeps the integer result meaningful:
                            // 40000 of 80000 bytes gives 4000000 / 80000 = 50.
                            ReportProgress((int)(received * 100 / total));
                        }
                    }
                }
            }
        }

        private void CurlDownload()
        {
            var startInfo = new ProcessStartInfo(curlPath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true
            };
            // -L follows redirects, -f makes HTTP errors exit non-zero, -# selects the bar-style
            // progress, and -o sets the output file. ArgumentList passes each value separately, so
            // a path with spaces needs no quoting.
            foreach (var arg in new[] { "-L", "-f", "-#", "-o", downloadPath, url })
            {
                startInfo.ArgumentList.Add(arg);
            }
            using (var process = Process.Start(startInfo))
            {
                //curl的进度条以\r分隔，形如 "#####   45.3%"
                var line = new StringBuilder();
                var lastLine = "";
                int ch;
                // Reads one character at a time and splits on both \r and \n, so each in-place
                // redraw of the bar is handled as its own line.
                while ((ch = process.StandardError.Read()) != -1)
                {
                    if (ch != '\r' && ch != '\n')
                    {
                        line.Append((char)ch);
                        continue;
                    }
                    var text = line.ToString().Trim();
                    line.Clear();
                    // A \r\n pair leaves an empty segment, and it is skipped so lastLine keeps
                    // real text.
                    if (text.Length == 0) continue;
                    lastLine = text;
                    // Matches a number with an optional fraction right before a trailing %: "#####
                    // 45.3%" yields 45.3, which the cast below truncates to 45.
                    var match = Regex.Match(text, @"(\d+(?:\.\d+)?)%$");
                    if (match.Success)
                    {
                        // InvariantCulture makes "45.3" parse even where the current culture uses
                        // a comma as the decimal separator.
                        ReportProgress((int)double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture));
                    }
                }
                // Standard error has hit end of stream here, and waiting for exit makes ExitCode
                // available.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception($"curl exit code {process.ExitCode}: {lastLine}");
                }
            }
        }

        private void ReportProgress(int progress)
        {
            if (progress != lastProgress)
            {
                lastProgress = progress;
                ProgressChanged?.Invoke(progress, fileId);
            }
        }
    }
}
