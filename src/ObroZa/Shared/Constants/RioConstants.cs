namespace ObroZa.Shared.Constants;

public static class RioConstants
{
    /// <summary>Storage key of the signed-in user's id.</summary>
    public const string UserIdStorageKey = "userId";
    public const string Laptop = "Laptop";
    public const string Phone = "Phone";
}

public static class RioTexts
{
    public const string Expired = "Expired";
    public const string OK = "OK";
}

public static class RioText
{
    /// <summary>The video the local vault server plays, below its "/LocalVaultVideos" path.</summary>
    public const string http_localvaultfullvideo = "/LocalVaultVideos/file.m3u8";
}
