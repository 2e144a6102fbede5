using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Files;
using ObroZa.Shared.Dtos.PushNotification;
using ObroZa.Client.Core.Utils;

namespace ObroZa.Client.Core.Services.Contracts;

public interface IExceptionHandler
{
    void Handle(Exception exception);
}

/// <summary>Messages between the UI and the pages: a handler runs for each message published under its name.</summary>
public interface IPubSubService
{
    /// <summary>Returns the action that unsubscribes the handler.</summary>
    Action Subscribe(string message, Func<object?, Task> handler);
    Task Publish(string message, object? payload = null);
}

public interface IBitDeviceCoordinator
{
    double GetStatusBarHeight();
    Task ApplyTheme(bool isDark);
    Task<string> GetDeviceType();
    Task<string> GetDeviceId();
    Task SetSecure(string secureKey = "");
    Task<bool> IsRunningOnVirtualEnvironment();
    Task<bool> IsRunningOnLaptop();
    Task<int> GetActiveScreens();
    Task<string> GetSystemInformation();
    Task<string> GetFingerprint();
    Task<DevicePlatformDto> GetDevicePlatform();
    Task<AllowedDevicesDto> GetCurrentDevice();
    Task<int> GetChannel();
    string GetAppDataDirectory();
    string GetCacheDirectory();
    bool HasInternetAccess();
    Task<Version> GetAppVersionAsync();
    Version GetAppVersion();
}

public interface IScreenService
{
    void CheckScreenMirroring();
}

/// <summary>Access to a content's vault container.</summary>
public interface IContainerService
{
    bool Active { get; }
    string filename { get; }
    void Init(string key);
    void Open(string filePath, string key, bool readOnly = false);
    Stream OpenFile(string fileName, string key, string password = "");
    Stream OpenFileEx(string fileName, string key);
    Stream CreateFileEx(string fileName);
    bool FileExists(string fileName);
    RioContentInfoDto GetContentInfo(string filePath, string fileName);
    s3jsonDto GetJsonInfo(string filePath);
    Stream GetStream(string filePath, string fileName);
    void Close(bool force = false);
    void DeleteFile(string fileName);
    RioProductDto GetProduct();
    int GetLibVer();
    void SetLibVer(int libVer);
}

public interface IFilePlayerService
{
    Task<string> GetHtmlUri(string filePath, IContainerService containerService);
    Task<string> GetVideoUrl(string filePath, IContainerService containerService);
    Task<string> GetPdfUri(string filePath, IContainerService containerService);
    Task<string> GetVideoMp4Url(string filePath, IContainerService containerService);
    Task CloseAsync();
}

/// <summary>The analytics kept in the local database.</summary>
public interface IDataService
{
    Task<Analytics21?> GetAnalytics21ById(int contentId, int productId, int userId, int activationId);
    Task<AnalyticsDetails21?> GetAnalyticsDetailsById(int contentId, int productId, int userId, int activationId);
    /// <summary>Adds or updates the details; returns their row id.</summary>
    Task<int> SaveAnalyticsDetails(AnalyticsDetails21 analyticsDetails);
    /// <summary>Adds or updates the log; returns its row id.</summary>
    Task<int> SaveAnalyticsLog(AnalyticsLog21 analyticsLog);
    /// <summary>The watch time of every log of the activation.</summary>
    Task<long> WatchTimeInSecondsDebitForProductByActivationId(int activationId);
}

public interface IPlayerJSService
{
    Task<string> GetUrl(RioContentDto contentDto, RioProductDto productDto);
}

public interface IFilePickerService
{
    Task<FileDto> GetFileAsync(string title = "Please select a rio file", string filter = "");
    Task<List<FileDto>> GetFilesAsync();
    Task<List<FileDto>> GetFilesFromFolderAsync(bool Recursive = true, int MaxFiles = 9999);
    Task<string> GetFolderAsync();
    Task OpenLocalPdf(string filePath);
}

public interface IDownloadService
{
    Task DownloadFile(RioContentDto contentDto, RioProductDto productDto);
    Task PauseDownload(RioContentDto contentDto);
    Task ResumeDownload(RioContentDto contentDto, RioProductDto productDto);
    Task StopDownload(RioContentDto contentDto);
    Task RemoveFile(RioContentDto content);
    DownloadHandler GetDownloadHandler(RioContentDto content);
}

public interface IPushNotificationService
{
    bool NotificationsSupported { get; }
    string? Token { get; set; }
    Task<DeviceInstallationDto> GetDeviceInstallation();
    Task RegisterDevice();
}

/// <summary>Product data of the signed-in user; the pages take it without calling it.</summary>
public interface IProductService
{
}

/// <summary>Content data of the signed-in user; the pages take it without calling it.</summary>
public interface IContentService
{
}
