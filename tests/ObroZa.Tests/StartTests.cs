/*
 * End-to-end tests against the one app instance that TestApp launches, plus one test that runs the
 * built executable as a separate process. They cover the main page and device settings, the store
 * update prompt, universal-link handling and the persisted device id, saving and restoring
 * downloads, push registration sent to the API server, and the screen protection switch. Console
 * output is read through TestApp.Mark and Printed, and asynchronous effects are awaited with
 * TestApp.Until. Because the app is shared, tests undo what they change, such as LatestVersion and
 * the added download packages.
 */
using System.Diagnostics;
using System.Text.Json;
using App.Shared;
using Downloader;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Storage;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Utils;
using ObroZa.Shared.Dtos;
using Maui.AppStores;
using ObroZa.Client.Core.Services.Contracts;
using Plugin.Maui.ScreenSecurity;
using UIKit;

namespace ObroZa.Tests;

public class StartTests
{
    [Fact]
    public async Task AppShowsMainPageWithDeviceKeyAndDownloadsFolder()
    {
        // The lambda returns a value, so this uses the Func<T> overload and only makes one round
        // trip through the main thread before the page is checked.
        await TestApp.Run(() => 0);
        Assert.IsType<MainPage2>(TestApp.Navigation.CurrentPage);
        Assert.Equal(Preferences.Get("DeviceId", ""), AppConstants.DeviceKey);
        Assert.StartsWith(FileSystem.AppDataDirectory, AppConstants.DownloadsFolder);
        var mark = TestApp.Mark();
        TestApp.Get<IScreenService>().CheckScreenMirroring();
        // Only output printed after the mark counts, so earlier tests' console text cannot match.
        Assert.Equal("Mirroring to: 1\n", TestApp.Printed(mark));
    }

    [Fact]
    public async Task MainPageOffersANewerStoreVersionOncePerVersion()
    {
        // A version far above the app's makes the store look newer; finally resets it because
        // AppStoreInfo.Current is shared by all tests.
        AppStoreInfo.Current.LatestVersion = new Version(99, 0);
        try
        {
            var mark = TestApp.Mark();
            await TestApp.Run(() => TestApp.Navigation.PushAsync(new ContentPage()));
            // Popping back to the main page is what triggers the check, so each round pushes a
            // page and then resets.
            await TestApp.Reset();
            await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: New version is available"));
            await TestApp.Until(() => TestApp.Printed(mark).Contains("OPEN: the app's page in the store"));
            mark = TestApp.Mark();
            await TestApp.Run(() => TestApp.Navigation.PushAsync(new ContentPage()));
            await TestApp.Reset();
            // The second round waits a fixed 3.5 seconds and expects no alert, showing the prompt
            // is not repeated for the same version.
            await Task.Delay(3500);
            Assert.DoesNotContain("ALERT:", TestApp.Printed(mark));
        }
        finally
        {
            AppStoreInfo.Current.LatestVersion = null;
        }
    }

    [Fact]
    public void ProgramRunsUntilInputClosesAndKeepsItsDeviceKey()
    {
        // The child process gets its own data folder through XDG_DATA_HOME, separate from the one
        // TestApp uses.
        var data = Directory.CreateTempSubdirectory("obroza-start").FullName;
        string Start()
        {
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ObroZa.Client.Maui"), "https://courses.example/course/5?part=2")
            { RedirectStandardInput = true, RedirectStandardOutput = true, Environment = { ["XDG_DATA_HOME"] = data } };
            using var process = Process.Start(start)!;
            // Reading starts before input is closed, so the first line is not lost, and the rest
            // of the stream is appended because the link message may come on a later line.
            var output = process.StandardOutput.ReadLineAsync();
            // Closing standard input is what ends the program; it must exit with code 0 within 60
            // seconds.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60_000));
            Assert.Equal(0, process.ExitCode);
            Assert.Contains("Universal link: /course/5?part=2", output.Result + process.StandardOutput.ReadToEnd());
            var preferences = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(data, "ObroZa", "preferences.json")))!;
            return preferences["DeviceId"];
        }
        // Two starts against the same folder must yield the same DeviceId, so the id is read back
        // from preferences.json rather than created anew.
        Assert.Equal(Start(), Start());
    }

    [Fact]
    public async Task SavedDownloadsLoadOnStartAndInProgressOnesAreSavedWhenAPageDisappears()
    {
        // Waits for the download that TestApp's static constructor stored in the database before
        // launch.
        await TestApp.Until(() => Holder.PackageList.Any(package => package.Id == TestApp.SavedDownloadId));
        // Three packages: not started, half received, and complete.
        Holder.PackageList.Add(new DownloadPackage { Id = 1, TotalFileSize = 10, ReceivedBytesSize = 0 });
        Holder.PackageList.Add(new DownloadPackage { Id = 2, TotalFileSize = 10, ReceivedBytesSize = 5 });
        Holder.PackageList.Add(new DownloadPackage { Id = 3, TotalFileSize = 10, ReceivedBytesSize = 10 });
        var closed = false;
        TestApp.Get<IWindowEventsService>().WindowClosed += (_, _) => closed = true;
        await TestApp.Run(() => TestApp.Navigation.PushAsync(new ContentPage()));
        await TestApp.Reset();
        await TestApp.Until(() => closed);
        await using var dbContext = await TestApp.Get<IDbContextFactory<ClientAppDbContext>>().CreateDbContextAsync();
        // The list pattern needs exactly ids 2 and 4242 in ascending order, so of the three added
        // only the half-received one may be saved.
        await TestApp.Until(() => dbContext.DownloadPackages.Select(package => package.Id).OrderBy(id => id).ToList() is [2, TestApp.SavedDownloadId]);
        // Removes the added packages so the shared list is back to its start state for other
        // tests.
        Holder.PackageList.RemoveAll(package => package.Id < 4);
    }

    [Fact]
    public async Task RegisteredDeviceIsSentToApiServer()
    {
        // Listens on the base address of the app's HttpClient and answers every request with 200
        // and an empty body.
        using var server = new TestServer(TestApp.Get<HttpClient>().BaseAddress!.ToString(), (_, _) => (200, ""));
        await MainThread.InvokeOnMainThreadAsync(UIApplication.SharedApplication.RegisterForRemoteNotifications);
        await TestApp.Until(() => server.Requests.Count > 0);
        // Each recorded request is "path body", so splitting once on the first space leaves the
        // JSON body.
        var installation = JsonDocument.Parse(server.Requests[0].Split(' ', 2)[1]).RootElement;
        Assert.Equal("/api/PushNotification/RegisterDevice", server.Requests[0].Split(' ')[0]);
        Assert.Equal("ios", installation.GetProperty("platform").GetString());
        // The push channel must be exactly 64 lowercase hexadecimal characters.
        Assert.Matches("^[0-9a-f]{64}$", installation.GetProperty("pushChannel").GetString());
    }

    [Fact]
    public async Task ScreenSecurityMessageSwitchesProtection()
    {
        // The message is looked up by its number through ResourceStrings and published on the main
        // thread, with true and then false switching protection on and off.
        await TestApp.Publish(40245, true);
        Assert.True(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        await TestApp.Publish(40245, false);
        Assert.False(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
    }
}
