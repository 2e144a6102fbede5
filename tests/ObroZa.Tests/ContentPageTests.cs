/*
 * Drives the app's content pages through TestApp. A test publishes a message number with a
 * ShowPageRequest, then polls the output printed after a mark for alerts or errors, or polls the
 * navigation stack for the opened page. The tests check that expiry, used opens and used watch
 * time stop a page from opening, and that opened pages get their source. They also check that
 * TestApp.Reset stops timers, local servers and screen protection.
 */
using System.Net;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using ObroZa.Client.Maui.PageModels;
using App.Shared;
using CommunityToolkit.Maui.Views;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.PageDtos;
using ObroZa.Shared.Services.Contracts;
using Plugin.Maui.ScreenSecurity;

namespace ObroZa.Tests;

public class ContentPageTests
{
    /// <summary>
    /// The product Id is 700 + contentId, and the tests use it as the activation id in analytics
    /// lookups (722 for content 22, 743 for content 43). duration sets DurationInSeconds, which
    /// acts as the watch allowance ("All 20 seconds" for 20), and creditHours becomes
    /// ProductTotalAllowedDuration.
    /// </summary>
    static ShowPageRequest Request(int contentId, bool expired = false, int opens = 3, int duration = 600, int creditHours = 0) => new()
    {
        Product = new RioProductDto { Id = 700 + contentId, ProductId = 9, TenantId = 1, Name = "Course", IsExpired = expired, SerialKeyOpens = opens, SerialKeyWatchTime = 1 },
        Content = new RioContentDto { Id = contentId, ProductId = 9, DurationInSeconds = duration, ProductTotalAllowedDuration = creditHours },
        FilePath = "/nowhere/content.vault",
    };

    /// <summary>
    /// Returns the top page once it is a T, so the request must pass every licence check.
    /// </summary>
    static async Task<T> Opened<T>(int message, ShowPageRequest request) where T : Page
    {
        await TestApp.Publish(message, request);
        await TestApp.Until(() => TestApp.Navigation.CurrentPage is T);
        return (T)TestApp.Navigation.CurrentPage;
    }

    /// <summary>
    /// Reads the private _timer by reflection. A null value counts as ticking, because null !=
    /// false, so Assert.False(Ticking(page)) passes only for a timer that exists and is stopped.
    /// </summary>
    static bool Ticking(Page page) => ((IDispatcherTimer?)page.GetType().GetField("_timer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(page))?.IsRunning != false;

    /// <summary>
    /// The console logger writes error entries as "fail:" followed by the category, so this waits
    /// for ExceptionHandler to log an error after the mark.
    /// </summary>
    static Task Handled(int mark) => TestApp.Until(() => TestApp.Printed(mark).Contains("fail: ObroZa.Client.Core.Services.ExceptionHandler"));

    static Task Alerted(int mark, string alert, int seconds = 10) => TestApp.Until(() => TestApp.Printed(mark).Contains("ALERT: " + alert), seconds);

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
        mark = TestApp.Mark();
        // A request without Content or FilePath opens no page and ends in an error that the
        // exception handler logs.
        await TestApp.Publish(39939, new ShowPageRequest { Product = Request(4).Product });
        await Handled(mark);
        await TestApp.Reset();

        var page = await Opened<PlayVideoPage>(39939, Request(3));
        await TestApp.Until(() => !string.IsNullOrEmpty(page.PageModel.Source));
        Assert.Matches(@"^http://127\.0\.0\.1:\d+/LocalVaultVideos/file\.m3u8$", page.PageModel.Source);
        await TestApp.Until(() => page.PageModel.Source == ((MediaElement)page.Content).Source);
        Assert.True(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        // With the vault at /nowhere/content.vault, the playlist request gets 500, which still
        // shows that the page's local server answers.
        using var response = await new HttpClient().GetAsync(page.PageModel.Source);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        await TestApp.Reset();
        Assert.False(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        Assert.False(Ticking(page));
    }

    [Fact]
    public async Task AudioPageChecksLicenceThenServesVault()
    {
        await TestApp.Reset();
        var mark = TestApp.Mark();
        await TestApp.Publish(40267, Request(11, expired: true));
        await Alerted(mark, "Expired");
        await TestApp.Publish(40267, Request(12, opens: 0));
        await Alerted(mark, "No more opens");
        var page = await Opened<PlayAudioPage>(40267, Request(13));
        await TestApp.Until(() => !string.IsNullOrEmpty(page.ViewModel.Source) && page.ViewModel.Source == ((MediaElement)page.Content).Source);
        await TestApp.Reset();
        // Builds the model apart from any page and fills its [AutoInject] members as the container
        // would, so PageRequest is set without navigation.
        var model = AutoInjectExtensions.Inject(ActivatorUtilities.CreateInstance<PlayAudioPageModel>(TestApp.Services), TestApp.Services);
        mark = TestApp.Mark();
        await TestApp.Run(() => model.PageRequest = new ShowPageRequest { Product = Request(14).Product });
        await Handled(mark);
    }

    [Fact]
    public async Task HtmlPageCountsEachOpenAgainstTheAllowance()
    {
        await TestApp.Reset();
        var mark = TestApp.Mark();
        await TestApp.Publish(40465, Request(21, expired: true));
        await Alerted(mark, "ResourceString35636 | ResourceString35574");
        var page = await Opened<ShowHtmlPage>(40465, Request(22, opens: 1));
        await TestApp.Until(() => !string.IsNullOrEmpty(page.ViewModel.Url));
        Assert.Matches(@"^http://127\.0\.0\.1:\d+$", page.ViewModel.Url);
        await TestApp.Until(() => page.ViewModel.Url == (((WebView)page.Content).Source as UrlWebViewSource)?.Url);
        using (var response = await new HttpClient().GetAsync(page.ViewModel.Url))
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        await TestApp.Until(() => page.ViewModel.AnalyticsLog.Id > 0);
        // Content 22, product 9, user 0 and activation 722 (700 + 22) find the row for the open
        // just counted.
        var details = await TestApp.Get<IDataService>().GetAnalyticsDetailsById(22, 9, 0, 722);
        Assert.Equal(1, details!.OpensDetails);
        await TestApp.Reset();
        // After Reset, the page's local server no longer accepts connections.
        await Assert.ThrowsAsync<HttpRequestException>(() => new HttpClient().GetAsync(page.ViewModel.Url));
        mark = TestApp.Mark();
        // The same content with an allowance of 1 is now refused, because the open above was
        // counted.
        await TestApp.Publish(40465, Request(22, opens: 1));
        await Alerted(mark, "No more opens | All 1 opens");
        await TestApp.Reset();
        await TestApp.Run(() => TestApp.Navigation.PushAsync(new ShowHtmlPage(TestApp.Get<ContentPlayerViewModel>())));
        Assert.True(TestApp.Get<IScreenSecurity>().IsProtectionEnabled);
        await TestApp.Reset();
    }

    [Fact]
    public async Task VodPageGetsStreamAddressFromApiServer()
    {
        await TestApp.Reset();
        // Fakes the API at the app's HttpClient base address, answering with a stream address
        // ending in the body's length and recording each request.
        using var server = new TestServer(TestApp.Get<HttpClient>().BaseAddress!.ToString(), (request, body) => (200, "https://stream.test/" + body.Length));
        var mark = TestApp.Mark();
        await TestApp.Publish(40311, Request(31, opens: 0));
        await Alerted(mark, "No more opens for this product | All 0 opens");
        await TestApp.Publish(40311, Request(32, duration: 0));
        await Alerted(mark, "No more watch time for this product");
        Assert.Empty(server.Requests);
        var page = await Opened<PlayVodPage>(40311, Request(33));
        Assert.StartsWith("https://stream.test/", ((MediaElement)page.Content).Source);
        // Exactly one API call, for content 33, was made for the opened page.
        Assert.Contains("\"contentId\":33", server.Requests.Single());
        var request = Request(34);
        Assert.StartsWith("https://stream.test/", await TestApp.Get<IPlayerJSService>().GetUrl(request.Content!, request.Product!));
        await TestApp.Reset();
        Assert.False(Ticking(page));
    }

    /// <summary>Each page debits watch time every 30 playing seconds and stops at an exhausted balance.</summary>
    [Fact]
    public async Task PlayingPagesDebitWatchTimeAndStopWhenItIsUsed()
    {
        await TestApp.Reset();
        using var server = new TestServer(TestApp.Get<HttpClient>().BaseAddress!.ToString(), (_, _) => (200, "https://stream.test/vod"));
        var data = TestApp.Get<IDataService>();
        // Activation 743 belongs to content 43 (700 + 43) and starts with 3590 of its 3600 seconds
        // (creditHours 1) used.
        await data.SaveAnalyticsLog(new AnalyticsLog21 { ActivationId = 743, WatchDurationInSeconds = 3590 });
        var mark = TestApp.Mark();
        var video = await Opened<PlayVideoPage>(39939, Request(41, duration: 20));
        var audio = await Opened<PlayAudioPage>(40267, Request(42));
        var vod = await Opened<PlayVodPage>(40311, Request(43, creditHours: 1));
        await TestApp.Run(() =>
        {
            ((MediaElement)audio.Content).Speed = 1.5;
            foreach (var page in new Page[] { video, audio, vod })
                ((MediaElement)((ContentPage)page).Content).Play();
            return 0;
        });
        // The first debit comes after 30 playing seconds, hence the 40-second wait. It uses up the
        // video's 20 seconds and brings the VOD to 3590 + 30 = 3620, past its 3600.
        await Alerted(mark, "No more watch time | All 20 seconds", 40);
        await Alerted(mark, "No more product watch time | All 1 hours", 5);
        // 45 is one 30-second debit at the 1.5 speed set above.
        await TestApp.Until(() => audio.ViewModel.ContentValidationTrackingModel.WatchTimeInSecondsDebitForAnalyticsLog == 45);
        // Pages out of watch time leave the stack; the audio page, with 600 seconds, stays.
        await TestApp.Until(() => !TestApp.Navigation.Navigation.NavigationStack.Contains(video) && !TestApp.Navigation.Navigation.NavigationStack.Contains(vod));
        await TestApp.Until(() => data.WatchTimeInSecondsDebitForProductByActivationId(743).Result == 3620);
        var userId = Convert.ToInt32(await TestApp.Get<IStorageService>().GetItem("userId"));
        // The VOD open is counted under the user id the app stored.
        await TestApp.Until(() => data.GetAnalyticsDetailsById(43, 9, userId, 743).Result?.OpensDetails == 1);
        await TestApp.Reset();
    }
}
