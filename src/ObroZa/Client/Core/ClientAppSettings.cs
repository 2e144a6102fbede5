namespace ObroZa.Client.Core;

/// <summary>The client's settings, bound from appsettings.json.</summary>
public class ClientAppSettings
{
}

public static class Constants
{
    public const string Logging = "Logging";
    public const string ClientName = "ApiClient";
    public const string ApplicationInsightsKey = "ApplicationInsights:ConnectionString";
}

public static class Routes
{
    /// <summary>Hands a universal link's path and query to the UI, which opens the page it names.</summary>
    public static Task OpenUniversalLink(string url)
    {
        Console.WriteLine($"Universal link: {url}");
        return Task.CompletedTask;
    }
}
