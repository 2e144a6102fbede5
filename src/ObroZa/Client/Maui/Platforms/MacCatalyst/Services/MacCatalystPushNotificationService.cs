/*
 * Handles push notification setup on Mac Catalyst. The notification-center delegate lets
 * notifications show with alert, badge and sound while the app is in the foreground, and ignores
 * taps on them. The service reports notifications as supported and builds a DeviceInstallationDto
 * that pairs the vendor device identifier with the Token held by PushNotificationServiceBase,
 * tagged with the "ios" platform. If no usable token is present, it throws instead of returning a
 * DTO.
 */
using System;
using System.Threading.Tasks;
using ObroZa.Shared.Dtos.PushNotification;
using UIKit;
using UserNotifications;
using ObroZa.Client.Core.Services;
using ObroZa.Client.Core.Controllers.Identity;
using Microsoft.Extensions.Configuration;
using ObroZa.Client.Core;
using System.Text.Json;
using Microsoft.JSInterop;
using ObroZa.Client.Core.Controllers.PushNotification;

namespace ObroZa.Client.Maui.Platforms.MacCatalyst.Services;

public class AppUNUserNotificationCenterDelegate : UNUserNotificationCenterDelegate
{
    public override void DidReceiveNotificationResponse(UNUserNotificationCenter center, UNNotificationResponse response, Action completionHandler)
    {
    }

    public override void WillPresentNotification(UNUserNotificationCenter center, UNNotification notification, Action<UNNotificationPresentationOptions> completionHandler) => completionHandler(UNNotificationPresentationOptions.Alert | UNNotificationPresentationOptions.Badge | UNNotificationPresentationOptions.Sound);
}

public class MacCatalystPushNotificationService : PushNotificationServiceBase
{
    public override bool NotificationsSupported => true;

    /// <summary>
    /// Uses the vendor-scoped identifier as the installation id, so the same value is sent on every
    /// registration from this device.
    /// </summary>
    public string GetDeviceId()
    {
        return UIDevice.CurrentDevice.IdentifierForVendor.ToString();
    }

    public override async Task<DeviceInstallationDto> GetDeviceInstallation()
    {
        if (NotificationsSupported == false)
            throw new InvalidOperationException(GetFailedMessage());

        // An empty or whitespace token means the device has no push channel yet, so registration
        // stops here with the localized error.
        if (string.IsNullOrWhiteSpace(Token))
            throw new InvalidOperationException("مشکلی در ارتباط با گواهی دستگاه به وجود آمد.");


        var deviceId = GetDeviceId();

        return new DeviceInstallationDto
        {
            InstallationId = deviceId,
            Platform = "ios",
            PushChannel = Token
        };
    }

    /// <summary>
    /// Chooses the message by whether a token was ever set: null suggests permission was not
    /// granted.
    /// </summary>
    private string GetFailedMessage() => Token is null ? "Please allow notifications!" : "Notification not supported.";
    /// <summary>
    /// All dependencies are handed to the base class unchanged; this subclass adds no state of its
    /// own.
    /// </summary>
    public MacCatalystPushNotificationService(
        IAccountController accountController,
        ClientAppSettings clientAppSettings,
        IConfiguration configuration,
        JsonSerializerOptions jsonSerializerOptions,
        IJSRuntime jsRuntime,
        IPushNotificationController pushNotificationController) : base(
            accountController,
            clientAppSettings,
            configuration,
            jsonSerializerOptions,
            jsRuntime,
            pushNotificationController)
    {
    }
}
