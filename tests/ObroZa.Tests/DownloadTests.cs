/*
 * Drives the download service against an in-process HTTP server and checks pausing, resuming,
 * stopping and the licence checks that run before a downloaded file opens. FileServer streams a
 * fixed 300,000-byte file in slow chunks and records each request's Range header, so a test can
 * see whether a resume asked only for the remaining bytes. Files land in
 * AppConstants.DownloadsFolder and are tracked in Holder.DownloadList and Holder.PackageList,
 * which the tests inspect directly. The licence theory stores a user id and the current time,
 * seeds one Analytics21 row per case, and then expects either no alert or one specific alert in
 * the printed output.
 */
using System.Net;
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Core.Utils;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Services.Contracts;

namespace ObroZa.Tests;

public class DownloadTests
{
    /// <summary>
    /// Casting to byte keeps i modulo 256, so the content repeats every 256 bytes; a chunk written
    /// at the wrong offset changes the file, and the final byte comparison catches it.
    /// </summary>
    static readonly byte[] File = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();

    /// <summary>Serves the file slowly, from the requested byte on.</summary>
    sealed class FileServer : IDisposable
    {
        readonly HttpListener listener = new();
        /// <summary>
        /// The port comes from the app's own free-port helper, and the trailing slash is required
        /// for an HttpListener prefix.
        /// </summary>
        public readonly string Url = $"http://127.0.0.1:{ObroZa.Client.Maui.Helpers.LocalHttpHelper.FreeTcpPort()}/";
        /// <summary>
        /// Holds each request's Range header in arrival order, or null when none was sent; it is
        /// locked on use because every request runs on its own task.
        /// </summary>
        public readonly List<string?> Ranges = [];

        public FileServer()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            // The accept loop runs in the background until Dispose closes the listener, and each
            // request is served on its own task so a slow response does not hold up the next one.
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    var context = await listener.GetContextAsync();
                    _ = Task.Run(async () =>
                    {
                        var range = context.Request.Headers["Range"];
                        lock (Ranges) Ranges.Add(range);
                        // Drops the leading bytes= and the trailing dash, so only the open form
                        // bytes=N- is understood: bytes=120000- starts at 120000 and announces
                        // 180000 bytes with status 206.
                        var from = range is null ? 0 : int.Parse(range[6..^1]);
                        context.Response.StatusCode = range is null ? 200 : 206;
                        context.Response.ContentLength64 = File.Length - from;
                        // Writes throw once the client drops the connection, as a pause does, and
                        // the empty catch then ends just this request's task without affecting the
                        // accept loop.
                        try
                        {
                            // At 10,000 bytes every 20 ms the whole file takes 30 chunks and
                            // roughly 600 ms, which leaves time for a test to pause partway
                            // through.
                            for (var at = from; at < File.Length; at += 10_000, await Task.Delay(20))
                                await context.Response.OutputStream.WriteAsync(File.AsMemory(at, Math.Min(10_000, File.Length - at)));
                            context.Response.Close();
                        }
                        catch (Exception) { }
                    });
                }
            });
        }

        /// <summary>
        /// Closing the listener clears IsListening, which ends the accept loop.
        /// </summary>
        public void Dispose() => listener.Close();
    }

    [Fact]
    public async Task DownloadPausesResumesFromItsPackageAndStops()
    {
        using var server = new FileServer();
        var downloads = TestApp.Get<IDownloadService>();
        var product = new RioProductDto { Id = 771 };
        var content = new RioContentDto { Id = 71, ProductId = 9, DownloadUrl = server.Url + "file71.bin" };
        var path = Path.Combine(AppConstants.DownloadsFolder!, "file71.bin");

        await downloads.DownloadFile(content, product);
        // A second DownloadFile for the same content must not add another handler, and the Single
        // assert below checks for exactly one.
        await downloads.DownloadFile(content, product);
        var handler = downloads.GetDownloadHandler(content);
        Assert.Single(Holder.DownloadList, h => h.GetContentId == 71);
        // Waits until some bytes have arrived, so that the pause leaves a partial file on disk.
        await TestApp.Until(() => handler.GetDownloadService.Package.ReceivedBytesSize > 0);
        await downloads.PauseDownload(content);
        Assert.True(content.IsPaused);
        Assert.Equal("Paused", content.DownloadStatus);
        var package = Assert.Single(Holder.PackageList, p => p.Id == 71);
        // The partial file must be neither empty nor complete.
        Assert.InRange(new FileInfo(path).Length, 1, File.Length - 1);

        // The resume reuses the saved package, so the server's second request carries a Range
        // header asking for the rest of the file.
        await downloads.ResumeDownload(content, product);
        await TestApp.Until(() => package.Status == Downloader.DownloadStatus.Completed);
        Assert.Equal(File, await System.IO.File.ReadAllBytesAsync(path));
        Assert.StartsWith("bytes=", server.Ranges[1]);

        // Stopping deletes the file, drops both the handler and the package, and clears the status
        // text to an empty string.
        await downloads.StopDownload(content);
        Assert.False(System.IO.File.Exists(path));
        Assert.DoesNotContain(Holder.DownloadList, h => h.GetContentId == 71);
        Assert.DoesNotContain(Holder.PackageList, p => p.Id == 71);
        Assert.Equal("", content.DownloadStatus);
    }

    [Fact]
    public async Task ResumeWithoutPackageStartsOverAndMissingLinkAlerts()
    {
        using var server = new FileServer();
        var downloads = TestApp.Get<IDownloadService>();
        var content = new RioContentDto { Id = 72, ProductId = 9, DownloadUrl = server.Url + "file72.bin" };
        // There is no saved package for id 72, so the resume starts a full download: the server
        // sees exactly one request, and it has no Range header.
        await downloads.ResumeDownload(content, new RioProductDto { Id = 772 });
        await TestApp.Until(() => Holder.DownloadList.Single(h => h.GetContentId == 72).GetDownloadService.Package.Status == Downloader.DownloadStatus.Completed);
        Assert.Equal(File, await System.IO.File.ReadAllBytesAsync(Path.Combine(AppConstants.DownloadsFolder!, "file72.bin")));
        Assert.Null(server.Ranges.Single());
        var mark = TestApp.Mark();
        // Content without a DownloadUrl raises an alert that combines the content's Name with the
        // failure text.
        await downloads.DownloadFile(new RioContentDto { Id = 73, Name = "Lesson" }, new RioProductDto());
        await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: Lesson | Download Failed due to missing download link"));
    }

    [Theory]
    [InlineData(81, "valid", null)]
    [InlineData(82, "expired", "Account expired | Product has expired")]
    [InlineData(83, "other device", "Security breach | This product is locked for another device")]
    [InlineData(84, "other user", "Invalid User | This product Course (C1) is registered to another user")]
    [InlineData(85, "not in serial key", "Content Not Accessible")]
    [InlineData(86, "valid to", "Account expired | Product Course has expired on")]
    [InlineData(87, "platform", "Security breach | This product is locked for other devices")]
    [InlineData(88, "clock moved back", "Invalid date and time")]
    [InlineData(89, "opens", "No more opens")]
    [InlineData(90, "watch time", "Watch time expired")]
    [InlineData(91, "product credit", "Watch time exceeded")]
    public async Task DownloadedFileIsValidatedBeforeItOpens(int id, string fault, string? alert)
    {
        var storage = TestApp.Get<IStorageService>();
        // The stored userId and current time are what the product and the analytics row are
        // checked against; UserId 5 matches, and the other user case changes it to 6.
        await storage.SetItem("userId", "5");
        await storage.SetItem(AppConstants.ItemCurrentTime, DateTimeOffset.Now.ToString("O"));
        // Every field is set so the checks pass: this device's DeviceKey, Mac among the allowed
        // devices and ValidTo one day ahead. Offsetting the id by 800 gives each case its own
        // activation.
        var product = new RioProductDto
        {
            Id = 800 + id, TenantId = 1, UserId = 5, Name = "Course", ProductTitle = "Course", ProductCode = "C1", DeviceKey = AppConstants.DeviceKey,
            SerialKeyAllowSecondScreen = false, SerialKeyAllowedDevices = "Mac", SerialKeyOpens = 5, SerialKeyWatchTime = 2, ValidTo = DateTimeOffset.Now.AddDays(1),
            IsExpired = fault == "expired", SerialKeyAccessStatus = fault == "not in serial key" ? 2 : 1,
        };
        // Each listed case breaks exactly one rule on the product; the remaining faults come from
        // the flags set above or from the analytics row.
        switch (fault)
        {
            case "other device": product.DeviceKey = "another"; break;
            case "other user": product.UserId = 6; break;
            case "valid to": product.ValidTo = DateTimeOffset.Now.AddDays(-1); break;
            case "platform": product.SerialKeyAllowedDevices = "iOS,Android"; break;
            case "product credit": product.SerialKeyTotalAllowedDuration = 1; break;
        }
        // IsDownloadedfile marks the content as already on disk, and the test expects the licence
        // checks, not a fetch, to decide the outcome.
        var content = new RioContentDto { Id = id, ProductId = 9, DurationInSeconds = 3000, IsDownloadedfile = true, DownloadUrl = "http://127.0.0.1:1/c.bin" };
        await using (var dbContext = await TestApp.Get<IDbContextFactory<ClientAppDbContext>>().CreateDbContextAsync())
        {
            // One usage row is added per case. LastPlayedAt a day ahead stands for a clock moved
            // back, and 5 consumed opens uses up SerialKeyOpens. 6001 seconds is one more than 2 ×
            // the 3000-second duration, and 3601 is one more than the one-hour
            // SerialKeyTotalAllowedDuration.
            dbContext.Analytics21.Add(new Analytics21
            {
                ContentId = id, ProductId = 9, UserId = 5, ActivationId = product.Id, TenantId = 1,
                LastPlayedAt = DateTimeOffset.Now.AddDays(fault == "clock moved back" ? 1 : -1),
                ConsumedOpens = fault == "opens" ? 5 : 0,
                ConsumedWatchTime = fault switch { "watch time" => 6001, "product credit" => 3601, _ => 0 },
            });
            await dbContext.SaveChangesAsync();
        }
        var mark = TestApp.Mark();
        await TestApp.Get<IDownloadService>().DownloadFile(content, product);
        if (alert is null)
        {
            // A valid licence produces no event to wait for, so the test allows 200 ms and then
            // checks that no alert was printed.
            await Task.Delay(200);
            Assert.DoesNotContain("ALERT:", TestApp.Printed(mark));
        }
        else
            await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: " + alert));
    }
}
