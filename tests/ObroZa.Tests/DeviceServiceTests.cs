/*
 * Exercises the device services the app resolves on Mac Catalyst: the file picker, the device
 * coordinator and key-value storage. The file picker gets its answers from console dialogs. Answer
 * pairs a picker call with scripted input: it starts the call, feeds the lines into standard input
 * and pumps the dialogs until the input runs out, and only then awaits the result. Values written
 * through one service can be read back through another; for example, the coordinator's id is found
 * in storage under DeviceId.
 */
using Microsoft.Maui.ApplicationModel;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Services.Contracts;
using UIKit;

namespace ObroZa.Tests;

public class DeviceServiceTests
{
    /// <summary>Starts the call, then answers its console dialogs with the given lines.</summary>
    static async Task<T> Answer<T>(Func<Task<T>> call, params string[] lines)
    {
        // The call must start before any input is supplied, so that its dialog is already waiting
        // when RunUntilInputCloses reads; awaiting it first would leave it waiting on input nobody
        // supplies.
        var result = call();
        // Each answer is one line, and the trailing newline ends the last one, so the reader then
        // reports end of input and the dialog loop stops.
        Console.SetIn(new StringReader(string.Join('\n', lines) + "\n"));
        ConsoleDialog.RunUntilInputCloses();
        return await result;
    }

    [Fact]
    public async Task FilePickerAnswersThroughConsoleDialogs()
    {
        var picker = TestApp.Get<IFilePickerService>();
        var folder = Directory.CreateTempSubdirectory().FullName;
        foreach (var file in new[] { "a.pdf", "b.txt", "sub/c.pdf", "d.png" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, file))!);
            File.WriteAllText(Path.Combine(folder, file), "x");
        }
        // A path to an existing file, typed as the answer, comes back as the picked file's path.
        Assert.Equal(Path.Combine(folder, "a.pdf"), (await Answer(() => picker.GetFileAsync(), Path.Combine(folder, "a.pdf"))).FilePath);
        // An empty answer cancels, and the result's FilePath is null rather than an empty string.
        Assert.Null((await Answer(() => picker.GetFileAsync(), "")).FilePath);
        // Several files are given on one line, separated by semicolons, and each becomes its own
        // result.
        Assert.Equal(2, (await Answer(picker.GetFilesAsync, $"{folder}/a.pdf;{folder}/b.txt")).Count);
        var found = await Answer(() => picker.GetFilesFromFolderAsync(), folder);
        // The folder search picks up the .pdf and .txt files, including the one in sub, and leaves
        // out the .png; the expected order is the order the service returns, not alphabetical.
        Assert.Equal(["b.txt", "a.pdf", "c.pdf"], found.Select(file => Path.GetFileName(file.FilePath)).ToArray());
        Assert.Empty(await Answer(() => picker.GetFilesFromFolderAsync(), ""));
        // A folder that does not exist yields an empty string.
        Assert.Equal("", await Answer(picker.GetFolderAsync, "/no/such/folder"));
        // Mark records the current point in the printed output, so Printed returns only what was
        // written after it.
        var mark = TestApp.Mark();
        await picker.OpenLocalPdf(Path.Combine(folder, "a.pdf"));
        await picker.OpenLocalPdf(Path.Combine(folder, "missing.pdf"));
        // Only the existing PDF prints an OPEN line; the missing file prints nothing at all.
        Assert.Equal($"OPEN: {Path.Combine(folder, "a.pdf")}\n", TestApp.Printed(mark));
    }

    [Fact]
    public async Task DeviceCoordinatorReportsThisMacAndKeepsItsId()
    {
        var device = TestApp.Get<IBitDeviceCoordinator>();
        var id = await device.GetDeviceId();
        // The id is created once and kept under DeviceId in storage, so a second call returns the
        // same value.
        Assert.Equal(id, await device.GetDeviceId());
        Assert.Equal(id, await TestApp.Get<IStorageService>().GetItem("DeviceId"));
        Assert.Equal(DevicePlatformDto.MacCatalyst, await device.GetDevicePlatform());
        Assert.Equal(AllowedDevicesDto.Mac, await device.GetCurrentDevice());
        Assert.Equal(4, await device.GetChannel());
        Assert.Equal(1, await device.GetActiveScreens());
        Assert.False(await device.IsRunningOnVirtualEnvironment());
        Assert.StartsWith("MAUI - ", await device.GetDeviceType());
        Assert.Contains("Platform: MacCatalyst", await device.GetSystemInformation());
        Assert.Contains("Is Tablet: True", await device.GetSystemInformation());
        Assert.Equal(AppInfo.Current.Version, device.GetAppVersion());
        Assert.Equal(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, device.GetAppDataDirectory());
        // Passing true sets UserAppTheme to Dark and false sets it to Light, and each call is run
        // through TestApp.Run.
        await TestApp.Run(() => device.ApplyTheme(true));
        Assert.Equal(AppTheme.Dark, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);
        await TestApp.Run(() => device.ApplyTheme(false));
        Assert.Equal(AppTheme.Light, Microsoft.Maui.Controls.Application.Current!.UserAppTheme);
    }

    [Fact]
    public async Task StorageKeepsPersistentValuesAheadOfSessionOnes()
    {
        var storage = TestApp.Get<IStorageService>();
        // With persistent: false the value is kept for the session only; a later persistent write
        // of the same key takes over, and RemoveItem makes GetItem return null.
        await storage.SetItem("theme", "session", persistent: false);
        Assert.Equal("session", await storage.GetItem("theme"));
        Assert.False(await storage.IsPersistent("theme"));
        await storage.SetItem("theme", "kept");
        Assert.True(await storage.IsPersistent("theme"));
        Assert.Equal("kept", await storage.GetItem("theme"));
        await storage.RemoveItem("theme");
        Assert.Null(await storage.GetItem("theme"));
    }
}

