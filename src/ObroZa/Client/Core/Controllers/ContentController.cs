using System.Net.Http.Json;
using ObroZa.Shared.Dtos.Content;

namespace ObroZa.Client.Core.Controllers;

public interface IContentController
{
    /// <summary>The stream address of a content for an activation on this device.</summary>
    Task<string> Retrieve2(Vod request, CancellationToken cancellationToken = default);
}

/// <summary>The API server's content endpoints.</summary>
public class ContentController(HttpClient httpClient) : IContentController
{
    public async Task<string> Retrieve2(Vod request, CancellationToken cancellationToken = default)
    {
        using var response = await httpClient.PostAsJsonAsync("api/Content/Retrieve2", request, cancellationToken);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken);
    }
}
