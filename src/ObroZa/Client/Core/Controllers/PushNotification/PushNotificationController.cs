/*
 * Sends this device's push installation to the API server. RegisterDevice posts it as JSON to a
 * path relative to the injected HttpClient's base address.
 */
using System.Net.Http.Json;
using ObroZa.Shared.Dtos.PushNotification;

namespace ObroZa.Client.Core.Controllers.PushNotification;

public interface IPushNotificationController
{
    Task RegisterDevice(DeviceInstallationDto installation, CancellationToken cancellationToken = default);
}

/// <summary>The API server's push notification endpoints.</summary>
public class PushNotificationController(HttpClient httpClient) : IPushNotificationController
{
    public async Task RegisterDevice(DeviceInstallationDto installation, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync("api/PushNotification/RegisterDevice", installation, cancellationToken);
        // A non-success status throws HttpRequestException, so the caller sees a failed
        // registration as an exception. The response body is ignored.
        response.EnsureSuccessStatusCode();
    }
}
