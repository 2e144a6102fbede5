/*
 * Data carriers for activated products, their contents and a vault's content info, plus device
 * enums. Nullable allowance fields keep "no value" apart from zero, and
 * ContentValidationTrackingModel turns a null serial-key watch time into 0.
 */
namespace ObroZa.Shared.Dtos;

/// <summary>An activated product: the serial key's allowances and the licence it is bound to.</summary>
public class RioProductDto
{
    /// <summary>The activation id.</summary>
    public int Id { get; set; }
    public int? ProductId { get; set; }
    public int? TenantId { get; set; }
    public int UserId { get; set; }
    public string? Name { get; set; }
    public string? ProductTitle { get; set; }
    public string? ProductCode { get; set; }
    public bool IsExpired { get; set; }
    public DateTimeOffset? ValidTo { get; set; }
    public string? DeviceKey { get; set; }
    /// <summary>
    /// Null is a distinct state from 0 opens.
    /// </summary>
    public int? SerialKeyOpens { get; set; }
    /// <summary>
    /// Read as a count of content lengths, minutes or seconds depending on SerialKeyEWatchTimeType.
    /// </summary>
    public long? SerialKeyWatchTime { get; set; }
    /// <summary>
    /// Holds an EWatchTimeType as an int: 0 counts content lengths, 1 minutes, 2 seconds. The
    /// tracking model casts it without checking the range, and any other value falls to the
    /// content-length rule. Example: 3 with 2 more granted on a 600-second content gives 3000
    /// seconds.
    /// </summary>
    public int SerialKeyEWatchTimeType { get; set; }
    /// <summary>The product's watch-time credit, in hours.</summary>
    public int? SerialKeyTotalAllowedDuration { get; set; }
    public bool? SerialKeyAllowSecondScreen { get; set; }
    public int SerialKeyAccessStatus { get; set; }
    /// <summary>
    /// Starts empty rather than null.
    /// </summary>
    public List<int> SerialKeyItems { get; set; } = [];
    public string SerialKeyAllowedDevices { get; set; } = "";
    public string? SerialKeySysInfo { get; set; }
}

public class RioContentDto
{
    /// <summary>
    /// Nullable; Vod and DownloadHandler take the content id as int? too.
    /// </summary>
    public int? Id { get; set; }
    public int ProductId { get; set; }
    public string? Name { get; set; }
    public int ContentKey { get; set; }
    public string? Extension { get; set; }
    /// <summary>
    /// The content's length. Under TimesOfDuration it multiplies the allowed count: 2 times a
    /// 600-second content gives 1200 seconds.
    /// </summary>
    public long DurationInSeconds { get; set; }
    /// <summary>The product's watch-time credit, in hours.</summary>
    public long ProductTotalAllowedDuration { get; set; }
    public long TotalWatchTimeInSeconds { get; set; }
    public string? DownloadUrl { get; set; }
    public bool IsDownloadedfile { get; set; }
    public bool IsPaused { get; set; }
    /// <summary>
    /// Download progress, kept alongside DownloadStatus and ProgressVisibility for display.
    /// </summary>
    public double DownloadPercentage { get; set; }
    public string? DownloadStatus { get; set; }
    public bool ProgressVisibility { get; set; }
}

public class ProductRetriveDto
{
    public string? EncZoomMeetingID { get; set; }
    public string? EncZoomMeetingPassword { get; set; }
}

public class RioContentInfoDto
{
    public bool IsCorrupted { get; set; }
    public string? ContentExtension { get; set; }
    public int ContentId { get; set; }
    public long DurationInSeconds { get; set; }
    public int ContentKey { get; set; }
    public int ProductCode { get; set; }
    public int ProductId { get; set; }
    public string? ProductName { get; set; }
}

/// <summary>The JSON description a vault carries of its content.</summary>
public class s3jsonDto
{
}

/// <summary>
/// Values are numbered from 0 in order, so Unknown is 0 and is what a default value reads as.
/// </summary>
public enum DevicePlatformDto { Unknown, Android, iOS, MacCatalyst, WinUI }

/// <summary>
/// Unlike DevicePlatformDto, Mac and Windows stand in for MacCatalyst and WinUI, and WindowsLaptop
/// sets a laptop apart.
/// </summary>
public enum AllowedDevicesDto { Unknown, Android, iOS, Mac, Windows, WindowsLaptop }
