/*
 * Gets a playback URL for a content and product pair. It wraps them in a ShowPageRequest, assigns
 * that to the injected VoD page model, and returns whatever the model's ShowVoD call produces.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;

namespace ObroZa.Client.Maui.Services;

public class MauiJSService : IPlayerJSService
{
    [AutoInject] private PlayVodPageModel vodPageModel;
    
    public async Task<string> GetUrl(RioContentDto contentDto, RioProductDto productDto)
    {
        var showPageRequest = new ShowPageRequest();

        showPageRequest.Product = productDto;
        showPageRequest.Content = contentDto;
        
        vodPageModel.PageRequest = showPageRequest;
    
        return await vodPageModel.ShowVoD();
    }
}
