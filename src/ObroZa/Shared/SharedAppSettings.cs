using Microsoft.Extensions.Configuration;

namespace ObroZa.Shared;

/// <summary>Settings shared by the app's parts, bound from appsettings.json.</summary>
public class SharedAppSettings
{
    public string? ApiServerAddress { get; set; }
}

public static class BuildConfiguration
{
    public static bool IsDebug()
    {
#if DEBUG
        return true;
#else
        return false;
#endif
    }
}

public static class ConfigurationExtensions
{
    public static string? GetApiServerAddress(this IConfiguration configuration) => configuration[nameof(SharedAppSettings.ApiServerAddress)];
}
