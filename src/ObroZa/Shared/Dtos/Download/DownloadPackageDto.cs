namespace ObroZa.Shared.Dtos.Download;

/// <summary>A download in progress as the database keeps it; the names match Downloader.DownloadPackage.</summary>
public class DownloadPackageDto
{
    /// <summary>The id of the content the download is for.</summary>
    public int Id { get; set; }
    public string[] Urls { get; set; } = [];
    public string FileName { get; set; } = "";
    public long TotalFileSize { get; set; }
    public long ReceivedBytesSize { get; set; }
    public double SaveProgress { get; set; }
}
