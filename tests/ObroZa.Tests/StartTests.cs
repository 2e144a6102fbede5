using App.Shared;
using Microsoft.Maui.Storage;
using ObroZa.Shared.Dtos;

namespace ObroZa.Tests;

public class StartTests
{
    [Fact]
    public async Task AppShowsMainPageWithDeviceKeyAndDownloadsFolder()
    {
        await TestApp.Run(() => 0);
        Assert.IsType<MainPage2>(TestApp.Navigation.CurrentPage);
        Assert.Equal(Preferences.Get("DeviceId", ""), AppConstants.DeviceKey);
        Assert.StartsWith(FileSystem.AppDataDirectory, AppConstants.DownloadsFolder);
    }
}
