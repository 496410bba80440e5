/*
 * Runs FileDownloadUtil against a local HttpListener that serves fixed bytes at /update.zip and
 * answers 404 to every other path. Each test runs twice, once with a null curl path and once with
 * "/usr/bin/curl". The tests read outcomes from the ProgressChanged and DownloadFinish events.
 * xUnit builds a new instance for each test case, so every case gets its own server, port and
 * temporary folder, and Dispose closes the listener afterwards.
 */
using AutoUpdater.Utiles;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Xunit;

namespace AutoUpdater.Tests
{
    public class FileDownloadUtilTests : IDisposable
    {
        /// <summary>
        /// 300,000 bytes, large enough that progress passes through intermediate values before
        /// reaching 100.
        /// </summary>
        private readonly byte[] content = new byte[300000];
        private readonly HttpListener server = new HttpListener();
        private readonly string baseUrl;
        private readonly string saveDir = Directory.CreateTempSubdirectory("download").FullName;

        public FileDownloadUtilTests()
        {
            // Seed 1 yields the same bytes on every run.
            new Random(1).NextBytes(content);
            // Binding port 0 makes the OS pick a free port; it is read, then released so
            // HttpListener can take it.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            baseUrl = $"http://127.0.0.1:{((IPEndPoint)socket.LocalEndpoint).Port}/";
            socket.Stop();
            server.Prefixes.Add(baseUrl);
            server.Start();
            // GetContext blocks, so serving runs on a pool thread.
            Task.Run(Serve);
        }

        private void Serve()
        {
            // After Dispose closes the listener, the blocked GetContext throws
            // HttpListenerException, which is swallowed, and IsListening turning false ends the
            // loop.
            while (server.IsListening)
            {
                try
                {
                    var context = server.GetContext();
                    if (context.Request.Url.AbsolutePath == "/update.zip")
                    {
                        context.Response.ContentLength64 = content.Length;
                        context.Response.OutputStream.Write(content);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
                catch (HttpListenerException)
                {
                }
            }
        }

        public void Dispose() => server.Close();

        private (bool isSuccess, string path, string msg, int progress) Download(string file, string curlPath)
        {
            // Progress starts at -1, so a test can tell whether any progress event fired.
            var result = (isSuccess: false, path: (string)null, msg: (string)null, progress: -1);
            var client = new FileDownloadUtil(baseUrl + file, saveDir, "update.zip", "id", curlPath);
            client.ProgressChanged += (progress, fileId) => result.progress = progress;
            client.DownloadFinish += (isSuccess, path, fileId, msg) => (result.isSuccess, result.path, result.msg) = (isSuccess, path, msg);
            // The assertions rely on Download raising its events before it returns, because result
            // is read straight afterwards.
            client.Download();
            return result;
        }

        [Theory]
        [InlineData(null)]
        [InlineData("/usr/bin/curl")]
        public void FileArrivesWhole(string curlPath)
        {
            var result = Download("update.zip", curlPath);

            Assert.True(result.isSuccess, result.msg);
            Assert.Equal(Path.Combine(saveDir, "update.zip"), result.path);
            // The file's bytes must equal the served content byte for byte.
            Assert.Equal(content, File.ReadAllBytes(result.path));
            Assert.Equal(100, result.progress);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("/usr/bin/curl")]
        public void MissingFileReportsFailure(string curlPath)
        {
            var result = Download("missing.zip", curlPath);

            Assert.False(result.isSuccess);
            // The failure message must carry the HTTP status code.
            Assert.Contains("404", result.msg);
        }
    }
}
