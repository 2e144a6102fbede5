/*
 * Base for the platform push services. A subclass states whether notifications are supported and
 * builds the device installation. RegisterDevice sends that installation to the server through the
 * push notification controller. Token is a settable value for a subclass or platform callback to
 * fill.
 */
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.JSInterop;
using ObroZa.Client.Core.Controllers.Identity;
using ObroZa.Client.Core.Controllers.PushNotification;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos.PushNotification;

namespace ObroZa.Client.Core.Services;

/// <summary>Registers this device's push installation with the API server.</summary>
public abstract class PushNotificationServiceBase(
    IAccountController accountController,
    ClientAppSettings clientAppSettings,
    IConfiguration configuration,
    JsonSerializerOptions jsonSerializerOptions,
    IJSRuntime jsRuntime,
    IPushNotificationController pushNotificationController) : IPushNotificationService
{
    public abstract bool NotificationsSupported { get; }

    /// <summary>The device's push token, once the platform has given it.</summary>
    public string? Token { get; set; }

    public abstract Task<DeviceInstallationDto> GetDeviceInstallation();

    /// <summary>
    /// Builds the installation first, then posts it. An exception from either step, including a
    /// non-success status, reaches the caller.
    /// </summary>
    public async Task RegisterDevice() => await pushNotificationController.RegisterDevice(await GetDeviceInstallation());
}
