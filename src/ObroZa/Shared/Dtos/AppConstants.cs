namespace ObroZa.Shared.Dtos;

public static class AppConstants
{
    /// <summary>Storage key of the signed-in user's id.</summary>
    public const string SETTINGS_PRINCIPALID_KEYNAME = "userId";
    public const string ItemUserId = "userId";
    /// <summary>Storage key of the current time as the server last told it.</summary>
    public const string ItemCurrentTime = "currentTime";
    /// <summary>The vault file that describes its content.</summary>
    public const string filejson = "s3.json";
    /// <summary>The vault library's runtime licence; none is given.</summary>
    public const string RuntimeLicense22 = "";

    public static string? DeviceKey { get; set; }
    public static string? DownloadsFolder { get; set; }
    public static int FreePort { get; set; }
    public static string? Platform { get; set; }
    public static string? M3u8ClientId { get; set; }
    public static string? M3u8ClientSecret { get; set; }
    public static string? M3u8File { get; set; }
}
