/*
 * Reports device facts for the MAUI client through IBitDeviceCoordinator: platform, device kind,
 * numeric channel, system text, identity, display data, storage folders and app version. Platform
 * checks read DeviceInfo.Current on every call and map the result to enums or numbers. The device
 * id is the only value that persists; it is kept through the injected storage service. Several
 * members return fixed values instead of querying the device, and GetActiveScreens is the only
 * method that writes to the class's own state.
 */
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using DevicePlatform = Microsoft.Maui.Devices.DevicePlatform;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Services.Contracts;
using ObroZa.Shared.Dtos;
using UIKit;
namespace ObroZa.Client.Maui.Services;

public partial class MauiDeviceCoordinator : IBitDeviceCoordinator
{
    /// <summary>
    /// Injected storage that holds the persisted device id, so it must be set before GetDeviceId
    /// runs.
    /// </summary>
    [AutoInject] private IStorageService storageService = default!;

    /// <summary>
    /// Holds the last count returned by GetActiveScreens and is overwritten on every call.
    /// </summary>
    private int activeScreenCount;

    public double GetStatusBarHeight()
    {
        // Fixed value that is not measured from the device.
        return 25d;
    }

    public async Task ApplyTheme(bool isDark)
    {
        Microsoft.Maui.Controls.Application.Current!.UserAppTheme = isDark ? AppTheme.Dark : AppTheme.Light;
        // Reads the first entry in the application's window list, so at least one window must
        // exist; the title is hidden only when that window has a scene.
        var windowScene = UIApplication.SharedApplication.Windows[0].WindowScene;
        if (windowScene is not null)
            windowScene.Titlebar!.TitleVisibility = UITitlebarTitleVisibility.Hidden;
    }

    public async Task<string> GetDeviceType()
    {
        return $"MAUI - {System.Environment.OSVersion.VersionString}";
    }

    public async Task<string> GetDeviceId()
    {
        // Returns the stored id when there is one, so the id stays the same across runs; an empty
        // stored value counts as missing and leads to a new GUID.
        var deviceId = await storageService.GetItem("DeviceId");
        if (!string.IsNullOrEmpty(deviceId)) return deviceId;

        deviceId = Guid.NewGuid().ToString();

        // The new GUID is saved before it is returned, so later calls take the early return above.
        await storageService.SetItem("DeviceId", deviceId, true);

        return deviceId;
    }
    /// <summary>
    /// Ignores the key and completes at once.
    /// </summary>
    public Task SetSecure(string secureKey = "") => Task.CompletedTask;

    public async Task<bool> IsRunningOnVirtualEnvironment()
    {
        // Emulators and simulators report Virtual and yield true, while physical devices yield
        // false.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.DeviceType == Microsoft.Maui.Devices.DeviceType.Virtual)
        {
            return true;
        }
        return false;
    }
    public async Task<bool> IsRunningOnLaptop()
    {
        return false;
    }

    public async Task<int> GetActiveScreens()
    {
        // Assigns and returns in one expression, so the field and the result hold the same display
        // count.
        return activeScreenCount = DisplayService.GetConnectedDisplays();
    }

    private async Task<bool> IsLargeDisplay()
    {
        var displayInfo = Microsoft.Maui.Devices.DeviceDisplay.MainDisplayInfo;
        var width = displayInfo.Width;
        var height = displayInfo.Height;
        // Both bounds must hold: 2560x1600 gives true, while 1920x1200 fails on width and gives
        // false.
        return width >= 2000 && height >= 1200;
    }

    public async Task<string> GetSystemInformation()
    {
        var sb = new StringBuilder();
        // Each entry is a label and value ending in a newline, so the result is multi-line text.
        sb.AppendLine($"iOS Version: {DeviceInfo.Current.VersionString}");
        sb.AppendLine($"Device Model: {DeviceInfo.Current.Model}");
        sb.AppendLine($"Device Name: {DeviceInfo.Current.Name}");
        sb.AppendLine($"Device Idiom: {DeviceInfo.Current.Idiom}");
        sb.AppendLine($"Platform: {DeviceInfo.Current.Platform}");
        sb.AppendLine($"Manufacturer: {DeviceInfo.Current.Manufacturer}");

        // A simulator never counts as a tablet, even with a tablet idiom; a physical device with
        // the Tablet or Desktop idiom gives true.
        var isTablet = DeviceInfo.Current.DeviceType == DeviceType.Physical && (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet || DeviceInfo.Current.Idiom == DeviceIdiom.Desktop);
        sb.AppendLine($"Is Tablet: {isTablet}");

        return sb.ToString();

    }

    public async Task<string> GetFingerprint()
    {
        return string.Empty;
    }

    public async Task<DevicePlatformDto> GetDevicePlatform()
    {
        // macOS and MacCatalyst both map to MacCatalyst, and any platform not listed falls through
        // to Unknown.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            return DevicePlatformDto.Android;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            return DevicePlatformDto.iOS;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.macOS || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
            return DevicePlatformDto.MacCatalyst;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
            return DevicePlatformDto.WinUI;
        else
            return DevicePlatformDto.Unknown;
    }

    public async Task<AllowedDevicesDto> GetCurrentDevice()
    {
        await Task.CompletedTask;
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            return AllowedDevicesDto.Android;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            return AllowedDevicesDto.iOS;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.macOS || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
            return AllowedDevicesDto.Mac;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            // Check if it's a tablet or computer
            var isLaptop = await IsRunningOnLaptop();
            // IsRunningOnLaptop returns false, so Windows devices get Windows rather than
            // WindowsLaptop.
            if (isLaptop)
            {
                return AllowedDevicesDto.WindowsLaptop;
            }
            else
            {
                return AllowedDevicesDto.Windows;
            }
        }
        else
            return AllowedDevicesDto.Unknown;
    }

    public async Task<int> GetChannel()
    {
        // Numeric codes per platform: Android 3, iOS 5, Mac 4, Windows 2 or 1 depending on the
        // laptop check, anything else 0.
        if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
            return 3;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS)
            return 5;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.macOS || Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst)
            return 4;
        else if (Microsoft.Maui.Devices.DeviceInfo.Current.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI)
        {
            // IsRunningOnLaptop returns false, so WinUI always reaches 1.
            var isLaptop = await IsRunningOnLaptop();
            if (isLaptop)
            {
                return 2;
            }
            return 1;
        }
        else
            return 0;
    }

    public string GetAppDataDirectory()
    {
        // The path comes straight from MAUI FileSystem and is neither created nor checked here.
        return FileSystem.AppDataDirectory;
    }

    public string GetCacheDirectory()
    {
        return FileSystem.CacheDirectory;
    }

    public bool HasInternetAccess()
    {
        // Fixed false; no connectivity check is made.
        return false;
    }

    public async Task<Version> GetAppVersionAsync()
    {
        // Falls back to 5.0 when the platform reports no version; GetAppVersion below applies the
        // same rule synchronously.
        return AppInfo.Current.Version ?? new Version(5, 0);
    }

    public Version GetAppVersion()
    {
        return AppInfo.Current.Version ?? new Version(5, 0);
    }
}
