/*
 * Checks against the app's data service that saving the same details twice updates one row and
 * keeps its id, and that a details lookup needs content, product, user and activation all to
 * match. It also checks that watch time sums only the logs of the activation asked for.
 */
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;

namespace ObroZa.Tests;

public class AnalyticsTests
{
    [Fact]
    public async Task SavesReturnTheRowIdAndLookupsMatchContentProductUserAndActivation()
    {
        var data = TestApp.Get<IDataService>();
        var details = new AnalyticsDetails21 { ContentId = 51, ProductId = 5, UserId = 8, ActivationId = 551, OpensDetails = 1 };
        var id = await data.SaveAnalyticsDetails(details);
        Assert.True(id > 0);
        details.OpensDetails = 2;
        Assert.Equal(id, await data.SaveAnalyticsDetails(details));
        Assert.Equal(2, (await data.GetAnalyticsDetailsById(51, 5, 8, 551))!.OpensDetails);
        Assert.Null(await data.GetAnalyticsDetailsById(51, 5, 9, 551));
        Assert.Null(await data.GetAnalytics21ById(51, 5, 8, 551));
        await data.SaveAnalyticsLog(new AnalyticsLog21 { ActivationId = 551, WatchDurationInSeconds = 40 });
        await data.SaveAnalyticsLog(new AnalyticsLog21 { ActivationId = 551, WatchDurationInSeconds = 20 });
        await data.SaveAnalyticsLog(new AnalyticsLog21 { ActivationId = 552, WatchDurationInSeconds = 99 });
        // 40 + 20 from activation 551; the 99 seconds belong to 552.
        Assert.Equal(60, await data.WatchTimeInSecondsDebitForProductByActivationId(551));
    }
}
