/*
 * The installation RegisterDevice posts to the server as JSON.
 */
namespace ObroZa.Shared.Dtos.PushNotification;

public class DeviceInstallationDto
{
    public string? InstallationId { get; set; }
    public string? Platform { get; set; }
    public string? PushChannel { get; set; }
}
