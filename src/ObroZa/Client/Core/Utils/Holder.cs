using Downloader;
using ObroZa.Shared.Dtos;

namespace ObroZa.Client.Core.Utils;

/// <summary>The downloads of this run.</summary>
public static class Holder
{
    public static List<DownloadHandler> DownloadList { get; } = [];
    /// <summary>Packages of paused downloads, to resume from.</summary>
    public static List<DownloadPackage> PackageList { get; } = [];
    /// <summary>The contents being downloaded, by activation id.</summary>
    public static Dictionary<int, List<RioContentDto>> DownloadingContents { get; } = new();
}

/// <summary>One content's download.</summary>
public class DownloadHandler
{
    public DownloadHandler(int? contentId, int productId)
    {
        GetContentId = contentId;
        GetDownloadService.Package.Id = contentId;
    }

    public int? GetContentId { get; }
    public DownloadService GetDownloadService { get; } = new();
    public CancellationTokenSource GetCancellationToken { get; } = new();
    public DownloadItem? DownloadItem { get; set; }

    public Task DownloadFile(DownloadItem item)
    {
        DownloadItem = item;
        return GetDownloadService.DownloadFileTaskAsync(item.Url, item.FileName, GetCancellationToken.Token);
    }
}

public class DownloadItem
{
    public string Url { get; set; } = "";
    /// <summary>The file's full path.</summary>
    public string FileName { get; set; } = "";
    public string? FileType { get; set; }
    public string? Id { get; set; }
}

public static class Utility
{
    /// <summary>Index 0: the local path of the download under the downloads folder; index 1: the file name.</summary>
    public static string[] GetFilePathAndName(string url)
    {
        var fileName = Path.GetFileName(new Uri(url).LocalPath);
        return [Path.Combine(ObroZa.Shared.Dtos.AppConstants.DownloadsFolder!, fileName), fileName];
    }
}
