namespace ObroZa.Shared.Dtos.PageDtos;

/// <summary>What a content page opens: the product, the content and its local file.</summary>
public class ShowPageRequest
{
    public RioProductDto? Product { get; set; }
    public RioContentDto? Content { get; set; }
    public ProductRetriveDto? ProductRetrive { get; set; }
    public string? FilePath { get; set; }
}

public class ZoomMeetingRequest
{
    public string? MeetingNumber { get; set; }
    public string? MeetingPassword { get; set; }
    public string? MeetingName { get; set; }
    public string? MeetingEmail { get; set; }
}
