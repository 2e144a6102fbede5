// Working replacement for the parts of the Downloader package the app uses, on HttpClient: a download to a file
// that can be paused, cancelled and resumed from its saved package with a Range request.
using System.Net;
using System.Net.Http.Headers;

namespace Downloader
{
    /// <summary>
    /// DownloadService holds one package at a time. Start marks it Running and runs Receive.
    /// Receive's Range request resumes from the smaller of the saved count and the file's length,
    /// and it rewrites the file from the start when the answer is not 206. Pause and
    /// CancelTaskAsync set Paused or Stopped before cancelling, so that cancellation is swallowed.
    /// Any other failure, including a cancel from the caller's token, marks the package Failed and
    /// is rethrown.
    /// </summary>
    public enum DownloadStatus { None, Created, Running, Paused, Completed, Stopped, Failed }

    /// <summary>What a download has reached; saved to resume it later.</summary>
    public class DownloadPackage
    {
        /// <summary>The id of the content the download is for.</summary>
        public int? Id { get; set; }
        public string[] Urls { get; set; } = [];
        public string FileName { get; set; } = "";
        public long TotalFileSize { get; set; }
        public long ReceivedBytesSize { get; set; }
        public DownloadStatus Status { get; set; }
        /// <summary>Percent of the file received.</summary>
        public double SaveProgress => TotalFileSize > 0 ? ReceivedBytesSize * 100.0 / TotalFileSize : 0;
    }

    public sealed class DownloadStartedEventArgs(string fileName, long totalBytesToReceive) : EventArgs
    {
        public string FileName { get; } = fileName;
        public long TotalBytesToReceive { get; } = totalBytesToReceive;
    }

    public class DownloadService
    {
        static readonly HttpClient Http = new();
        CancellationTokenSource? cancellation;
        Task running = Task.CompletedTask;

        public DownloadPackage Package { get; private set; } = new();
        public bool IsBusy => Package.Status == DownloadStatus.Running;
        public event EventHandler<DownloadStartedEventArgs>? DownloadStarted;

        public Task DownloadFileTaskAsync(string address, string fileName, CancellationToken cancellationToken = default)
        {
            Package = new DownloadPackage { Id = Package.Id, Urls = [address], FileName = fileName };
            return Start(cancellationToken);
        }

        /// <summary>Continues a download from what its package has received.</summary>
        public Task DownloadFileTaskAsync(DownloadPackage package, CancellationToken cancellationToken = default)
        {
            Package = package;
            return Start(cancellationToken);
        }

        /// <summary>Stops receiving and keeps what was received, to resume from the package later.</summary>
        public void Pause()
        {
            if (!IsBusy) return;
            Package.Status = DownloadStatus.Paused;
            cancellation?.Cancel();
        }

        public async Task CancelTaskAsync()
        {
            if (IsBusy) Package.Status = DownloadStatus.Stopped;
            cancellation?.Cancel();
            try { await running; } catch (OperationCanceledException) { }
        }

        Task Start(CancellationToken cancellationToken)
        {
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            Package.Status = DownloadStatus.Running;
            return running = Receive(Package, cancellation.Token);
        }

        async Task Receive(DownloadPackage package, CancellationToken cancellationToken)
        {
            try
            {
                var received = File.Exists(package.FileName) ? Math.Min(package.ReceivedBytesSize, new FileInfo(package.FileName).Length) : 0;
                using var request = new HttpRequestMessage(HttpMethod.Get, package.Urls[0]);
                if (received > 0) request.Headers.Range = new RangeHeaderValue(received, null);
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                if (response.StatusCode != HttpStatusCode.PartialContent) received = 0;
                package.ReceivedBytesSize = received;
                package.TotalFileSize = received + (response.Content.Headers.ContentLength ?? 0);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(package.FileName))!);
                DownloadStarted?.Invoke(this, new(package.FileName, package.TotalFileSize));
                await using var file = new FileStream(package.FileName, received > 0 ? FileMode.Append : FileMode.Create);
                await using var body = await response.Content.ReadAsStreamAsync(cancellationToken);
                var buffer = new byte[81920];
                int read;
                while ((read = await body.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    package.ReceivedBytesSize += read;
                }
                package.TotalFileSize = Math.Max(package.TotalFileSize, package.ReceivedBytesSize);
                package.Status = DownloadStatus.Completed;
            }
            catch (OperationCanceledException) when (package.Status is DownloadStatus.Paused or DownloadStatus.Stopped)
            {
            }
            catch (Exception)
            {
                package.Status = DownloadStatus.Failed;
                throw;
            }
        }
    }
}
