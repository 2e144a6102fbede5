namespace ObroZa.Shared.Dtos.Content;

/// <summary>Asks the API server for the stream address of a content.</summary>
public class Vod
{
    public int ActivationId { get; set; }
    public int? ContentId { get; set; }
    public string? DeviceKey { get; set; }
}
