using ObroZa.Client.Maui.PageModels;

namespace ObroZa.Shared.Dtos;

/// <summary>
/// The licence balances of one content: opens, its watch time and the product's watch-time credit. The running
/// debits start from the stored figures they are later saved over, and the balances fall as the debits rise.
/// </summary>
public class ContentValidationTrackingModel
{
    public ContentValidationTrackingModel(long serialKeyOpens, long additionalOpens, long consumedOpens, long opensDetails)
    {
        SerialKeyOpens = serialKeyOpens;
        AdditionalOpens = additionalOpens;
        ConsumedOpens = consumedOpens;
        OpensDetails = opensDetails;
    }

    public ContentValidationTrackingModel(long serialKeyOpens, long additionalOpens, long consumedOpens, long opensDetails,
        long? serialKeyWatchTime, long additionalWatchTime, long durationInSeconds, long consumedWatchTime,
        long watchTimeInSecondsDetails, long productTotalAllowedDuration, long watchTimeInSecondsDebitForProduct, int eWatchTimeType)
        : this(serialKeyOpens, additionalOpens, consumedOpens, opensDetails)
    {
        SerialKeyWatchTime = serialKeyWatchTime ?? 0;
        AdditionalWatchTime = additionalWatchTime;
        DurationInSeconds = durationInSeconds;
        ConsumedWatchTime = consumedWatchTime;
        WatchTimeInSecondsDebitFromAnalyticsDetails = watchTimeInSecondsDetails;
        WatchTimeInHoursCreditForProduct = productTotalAllowedDuration;
        WatchTimeInSecondsDebitForProduct = watchTimeInSecondsDebitForProduct;
        EWatchTimeType = (EWatchTimeType)eWatchTimeType;
    }

    public long SerialKeyOpens { get; }
    public long AdditionalOpens { get; }
    public long ConsumedOpens { get; }
    /// <summary>Opens counted on this device.</summary>
    public long OpensDetails { get; }
    public long SerialKeyWatchTime { get; }
    public long AdditionalWatchTime { get; }
    public long DurationInSeconds { get; }
    public long ConsumedWatchTime { get; }
    public EWatchTimeType EWatchTimeType { get; }

    /// <summary>This content's watch time on this device, saved over the details' figure.</summary>
    public long WatchTimeInSecondsDebitFromAnalyticsDetails { get; set; }
    /// <summary>The watch time of every content of the activation, against the product's credit.</summary>
    public long WatchTimeInSecondsDebitForProduct { get; set; }
    /// <summary>The watch time of this viewing, saved in its log.</summary>
    public long WatchTimeInSecondsDebitForAnalyticsLog { get; set; }

    public long OpensBalanceTotal => SerialKeyOpens + AdditionalOpens - ConsumedOpens - OpensDetails;
    public string OpensBalanceTotalTitle => "No more opens";
    public string OpensBalanceTotalMessage => $"All {SerialKeyOpens + AdditionalOpens} opens of this content are used.";

    /// <summary>The watch time the serial key and the additional grants allow, in seconds.</summary>
    public long WatchTimeInSecondsCreditTotal => EWatchTimeType switch
    {
        EWatchTimeType.WatchTimeInMinutes => (SerialKeyWatchTime + AdditionalWatchTime) * 60,
        EWatchTimeType.PerSecond => SerialKeyWatchTime + AdditionalWatchTime,
        _ => (SerialKeyWatchTime + AdditionalWatchTime) * DurationInSeconds,
    };
    public long WatchTimeInSecondsBalanceTotal => WatchTimeInSecondsCreditTotal - ConsumedWatchTime - WatchTimeInSecondsDebitFromAnalyticsDetails;
    public string WatchTimeInSecondsBalanceTotalTitle => "No more watch time";
    public string WatchTimeInSecondsBalanceTotalMessage => $"All {WatchTimeInSecondsCreditTotal} seconds of watch time of this content are used.";

    /// <summary>The product's watch-time credit, in hours; 0 when the product has none.</summary>
    public long WatchTimeInHoursCreditForProduct { get; }
    public long WatchTimeInSecondsCreditForProduct => WatchTimeInHoursCreditForProduct * 3600;
    public long WatchTimeInSecondsBalanceForProduct => WatchTimeInSecondsCreditForProduct - WatchTimeInSecondsDebitForProduct;
    public string WatchTimeInSecondsBalanceForProductTitle => "No more product watch time";
    public string WatchTimeInSecondsBalanceForProductMessage => $"All {WatchTimeInHoursCreditForProduct} hours of watch time credited to this product are used.";
}
