/*
 * Tests the update path. UpdateMeta.Fetch reads gzip-compressed update info from a file URI, with
 * and without a signature. FileDownloader checks a download's SHA-256 and can be cancelled
 * mid-transfer over a local HttpListener, and Updater swaps the exe. Sha256 is shared with
 * JavaManagerTests.
 */
using java_launcher_wpf;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Fetch must save exactly this text once it has been decompressed.
        /// </summary>
        private const string Json = "{\"bootstrap_java\":{\"version\":\"1.4.2\",\"checksum\":\"ab12\",\"url\":[\"http://127.0.0.1/b.jar\"]},"
            + "\"java\":{\"list\":{\"win64\":{\"name\":\"win64\",\"version\":\"1.8.0_202\",\"url\":[\"http://127.0.0.1/jre.zip\"]}}}}";

        /// <summary>
        /// Upper-case hex without dashes: BitConverter's "AB-12-…" becomes "AB12…".
        /// </summary>
        internal static string Sha256(byte[] data) => BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

        private static string TempFile(byte[] content)
        {
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            return path;
        }

        private static byte[] Gzip(string text)
        {
            var memory = new MemoryStream();
            // Disposing the gzip stream writes its footer before ToArray, which still works on a
            // closed MemoryStream.
            using (var gzip = new GZipStream(memory, CompressionMode.Compress))
            {
                var bytes = Encoding.UTF8.GetBytes(text);
                gzip.Write(bytes, 0, bytes.Length);
            }
            return memory.ToArray();
        }

        [Fact]
        public void FetchReadsAndSavesUnsignedUpdateInfo()
        {
            var saveTo = Path.GetTempFileName();
            var meta = UpdateMeta.Fetch(new Uri(TempFile(Gzip(Json))), false, saveTo);

            Assert.Equal("1.4.2", meta.bootstrap_java.version);
            Assert.Equal(new Uri("http://127.0.0.1/b.jar"), meta.bootstrap_java.url[0]);
            Assert.Equal("1.8.0_202", meta.java.list["win64"].version);
            Assert.Equal(Json, File.ReadAllText(saveTo));
        }

        [Fact]
        public void FetchRefusesUpdateInfoSignedWithAnotherKey()
        {
            var compressed = Gzip(Json);
            byte[] signature;
            // The body is the signature followed by the compressed data. A key made here is not
            // the one Fetch checks, so Fetch throws and saves nothing.
            using (var otherKey = new RSACryptoServiceProvider(2048))
                signature = otherKey.SignData(compressed, "SHA1");
            var body = new byte[signature.Length + compressed.Length];
            signature.CopyTo(body, 0);
            compressed.CopyTo(body, signature.Length);
            var saveTo = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            Assert.Throws<CryptographicException>(() => UpdateMeta.Fetch(new Uri(TempFile(body)), true, saveTo));
            Assert.False(File.Exists(saveTo));
        }

        [Fact]
        public void DownloadCompletesOnlyWithMatchingChecksum()
        {
            var content = Encoding.UTF8.GetBytes("bootstrap jar");
            var source = new Uri(TempFile(content)).AbsoluteUri;
            var target = new FileInfo(Path.GetTempFileName());

            // A lower-case checksum still completes, while Sha256 gives upper case, so case does
            // not matter in the comparison.
            var completed = new FileDownloader(source, Sha256(content).ToLowerInvariant(), target).Join();
            Assert.True(completed.Completed);
            Assert.Equal(content, File.ReadAllBytes(target.FullName));

            // Failures are reported through Completed and Error on the joined result instead of
            // being thrown.
            var mismatch = new FileDownloader(source, Sha256(new byte[1]), target).Join();
            Assert.False(mismatch.Completed);
            Assert.IsType<IOException>(mismatch.Error);

            var missing = new FileDownloader(source + ".missing", Sha256(content), target).Join();
            Assert.False(missing.Completed);
            Assert.IsType<WebException>(missing.Error);
        }

        [Fact]
        public void CancelAbortsARunningDownload()
        {
            // Port 0 lets the system pick a free port, and the socket is stopped so HttpListener
            // can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var prefix = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
            port.Stop();

            using (var listener = new HttpListener())
            using (var release = new ManualResetEventSlim())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                listener.BeginGetContext(result =>
                {
                    var response = listener.EndGetContext(result).Response;
                    // The response announces 1 MiB but sends only 8 KiB and then holds the
                    // connection, so the download stays in progress until it is cancelled.
                    response.ContentLength64 = 1 << 20;
                    response.OutputStream.Write(new byte[8192], 0, 8192);
                    response.OutputStream.Flush();
                    // The timeout ends the callback even if release is never set.
                    release.Wait(TimeSpan.FromSeconds(20));
                    response.Abort();
                }, null);

                var downloader = new FileDownloader(prefix + "jre.zip", "00", new FileInfo(Path.GetTempFileName()));
                downloader.ProgressChanged += (sender, e) => downloader.Cancel();
                var completed = downloader.Join();
                // Lets the server side abort once the client has given up.
                release.Set();

                Assert.False(completed.Completed);
                Assert.IsType<CancelledException>(completed.Error);
            }
        }

        [Fact]
        public void UpdaterReplacesTheExeAndRemovesTheDownload()
        {
            var target = new FileInfo(TempFile(Encoding.UTF8.GetBytes("old exe")));
            var newExe = new FileInfo(TempFile(Encoding.UTF8.GetBytes("new exe")));

            var updater = new Updater(target, newExe);
            updater.UpdateExe();
            updater.RemoveTempExe();

            Assert.Equal("new exe", File.ReadAllText(target.FullName));
            Assert.False(File.Exists(newExe.FullName));
        }
    }
}
