// Stand-in for the API server: the endpoints the client's controllers call, answered from the request.
// Start it with: dotnet run --project stubs/ApiServer -- --urls http://127.0.0.1:5080
var app = WebApplication.CreateBuilder(args).Build();

// The VoD stream address of a content for an activation on one device.
app.MapPost("/api/Content/Retrieve2", (VodRequest request, HttpContext context) =>
    request.ActivationId <= 0 || request.ContentId is null or <= 0 || string.IsNullOrEmpty(request.DeviceKey)
        ? Results.BadRequest("ActivationId, ContentId and DeviceKey are required.")
        : Results.Text($"{context.Request.Scheme}://{context.Request.Host}/vod/{request.ActivationId}/{request.ContentId}/{Uri.EscapeDataString(request.DeviceKey)}/index.m3u8"));

// Registers a device's push installation.
app.MapPost("/api/PushNotification/RegisterDevice", (DeviceInstallation installation, ILogger<DeviceInstallation> logger) =>
{
    if (string.IsNullOrEmpty(installation.InstallationId) || string.IsNullOrEmpty(installation.PushChannel))
        return Results.BadRequest("InstallationId and PushChannel are required.");
    logger.LogInformation("Registered {Platform} device {InstallationId}", installation.Platform, installation.InstallationId);
    return Results.Ok();
});

app.Run();

record VodRequest(int ActivationId, int? ContentId, string? DeviceKey);

record DeviceInstallation(string? InstallationId, string? Platform, string? PushChannel);
