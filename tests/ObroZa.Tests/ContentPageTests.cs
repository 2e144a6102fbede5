using System.Net;
using App.Shared;
using CommunityToolkit.Maui.Views;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Tests;

public class ContentPageTests
{
    static ShowPageRequest Request(int contentId, bool expired = false, int opens = 3) => new()
    {
        Product = new RioProductDto { Id = 700 + contentId, ProductId = 9, TenantId = 1, Name = "Course", IsExpired = expired, SerialKeyOpens = opens, SerialKeyWatchTime = 2 },
        Content = new RioContentDto { Id = contentId, ProductId = 9, DurationInSeconds = 600 },
        FilePath = "/nowhere/content.vault",
    };

    [Fact]
    public async Task VideoPageChecksLicenceThenServesVault()
    {
        await TestApp.Reset();
        var mark = TestApp.Mark();
        await TestApp.Publish(39939, Request(1, expired: true));
        await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: Expired | The serial key for Course is expired"));

        mark = TestApp.Mark();
        await TestApp.Publish(39939, Request(2, opens: 0));
        await TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: No more opens | All 0 opens"));

        await TestApp.Publish(39939, Request(3));
        var page = (PlayVideoPage)TestApp.Navigation.CurrentPage;
        await TestApp.Until(() => !string.IsNullOrEmpty(page.PageModel.Source));
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/LocalVaultVideos/file\.m3u8$", page.PageModel.Source);
        Assert.Equal(page.PageModel.Source, ((MediaElement)page.Content).Source);
        Assert.True(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        using var response = await new HttpClient().GetAsync(page.PageModel.Source);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        await TestApp.Reset();
        Assert.False(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
    }
}
