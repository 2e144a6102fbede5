namespace ObroZa.Client.Maui.PageModels;

/// <summary>How a serial key's watch time is counted.</summary>
public enum EWatchTimeType
{
    /// <summary>The watch time is a number of times the content's length.</summary>
    TimesOfDuration = 0,
    /// <summary>The watch time is a number of minutes.</summary>
    WatchTimeInMinutes = 1,
    /// <summary>The watch time is a number of seconds.</summary>
    PerSecond = 2,
}
