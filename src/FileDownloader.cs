using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Threading;

namespace java_launcher_wpf
{
    /// <summary>
    /// Downloads a URL (http, https or file) into a file and checks its sha256. The download starts in Join,
    /// so listeners subscribe after construction.
    /// </summary>
    public class FileDownloader : ICancellable
    {
        private readonly string url;
        private readonly string checksum;
        private readonly FileInfo target;

        private readonly object cancelLock = new object();
        private WebClient client;
        private bool cancelled;

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public FileDownloader(string url, string checksum, FileInfo target)
        {
            this.url = url;
            this.checksum = checksum;
            this.target = target;
        }

        /// <summary>
        /// Blocks until the download ends. Completed only when the whole file is written and its sha256
        /// matches; a failed transfer gives its WebException, a mismatch an IOException.
        /// </summary>
        public FileDownloaderCompleted Join()
        {
            AsyncCompletedEventArgs result = null;
            using (var done = new ManualResetEventSlim())
            using (var webClient = new WebClient())
            {
                webClient.DownloadProgressChanged += (sender, e) => ProgressChanged?.Invoke(this, e);
                webClient.DownloadFileCompleted += (sender, e) =>
                {
                    result = e;
                    done.Set();
                };

                lock (cancelLock)
                {
                    if (cancelled)
                        return new FileDownloaderCompleted(false, new CancelledException());
                    client = webClient;
                    webClient.DownloadFileAsync(new Uri(url), target.FullName);
                }
                done.Wait();
                lock (cancelLock)
                {
                    client = null;
                }
            }

            if (result.Cancelled)
                return new FileDownloaderCompleted(false, new CancelledException());
            if (result.Error != null)
                return new FileDownloaderCompleted(false, result.Error);

            var sha256 = Sha256Hash.ComputeSha256Hash(target);
            if (!Sha256Hash.CompareSha256(checksum, sha256))
                return new FileDownloaderCompleted(false, new IOException($"checksum mismatch for {url}: expected {checksum}, got {sha256}"));
            return new FileDownloaderCompleted(true, null);
        }

        /// <summary>
        /// Aborts a running download; Join then returns not completed.
        /// </summary>
        public void Cancel()
        {
            lock (cancelLock)
            {
                cancelled = true;
                client?.CancelAsync();
            }
        }
    }

    public class FileDownloaderCompleted
    {
        public readonly bool Completed;
        public readonly Exception Error;

        public FileDownloaderCompleted(bool completed, Exception error)
        {
            Completed = completed;
            Error = error;
        }
    }

    /// <summary>
    /// Replaces an exe with a downloaded one.
    /// </summary>
    public class Updater
    {
        private readonly FileInfo target;
        private readonly FileInfo newExe;

        public Updater(FileInfo target, FileInfo newExe)
        {
            this.target = target;
            this.newExe = newExe;
        }

        public void UpdateExe() => File.Copy(newExe.FullName, target.FullName, true);

        public void RemoveTempExe() => newExe.Delete();
    }
}
