/*
 * Checks the balance arithmetic in ContentValidationTrackingModel. Model fixes most constructor
 * counts and lets each test choose the watch-time type, the per-content details debit, the product
 * debit and the product credit in hours, so each test varies just one input.
 */
using ObroZa.Client.Maui.PageModels;
using ObroZa.Shared.Dtos;

namespace ObroZa.Tests;

public class LicenceRuleTests
{
    static ContentValidationTrackingModel Model(EWatchTimeType type, long details = 0, long productDebit = 0, long creditHours = 0) =>
        new(10, 2, 3, 4, 2, 1, 600, 100, details, creditHours, productDebit, (int)type);

    [Fact]
    public void OpensBalanceIsSerialKeyPlusAdditionalLessConsumedAndThisDevice()
    {
        // 10 + 2 - 3 - 4 = 5, and the longer constructor gives the same opens balance.
        Assert.Equal(5, new ContentValidationTrackingModel(10, 2, 3, 4).OpensBalanceTotal);
        Assert.Equal(5, Model(EWatchTimeType.PerSecond).OpensBalanceTotal);
    }

    [Theory]
    [InlineData(EWatchTimeType.TimesOfDuration, 1800)]
    [InlineData(EWatchTimeType.WatchTimeInMinutes, 180)]
    [InlineData(EWatchTimeType.PerSecond, 3)]
    public void WatchTimeBalanceFallsAsTheDetailsDebitRises(EWatchTimeType type, long credit)
    {
        // The credit depends on the type: 1800, 180 or 3 here. The 100 and the details debit are
        // subtracted, so TimesOfDuration gives 1800 - 100 - 50 = 1650, and then 1620 after
        // debiting 30 more. The log debit stays 0 throughout.
        var model = Model(type, details: 50);
        Assert.Equal(50, model.WatchTimeInSecondsDebitFromAnalyticsDetails);
        Assert.Equal(credit - 100 - 50, model.WatchTimeInSecondsBalanceTotal);
        model.WatchTimeInSecondsDebitFromAnalyticsDetails += 30;
        Assert.Equal(credit - 100 - 80, model.WatchTimeInSecondsBalanceTotal);
        Assert.Equal(0, model.WatchTimeInSecondsDebitForAnalyticsLog);
    }

    [Fact]
    public void ProductCreditIsInHoursAndStartsFromTheActivationsDebit()
    {
        // One credit hour is 3600 seconds, so a debit of 3000 leaves 600, and debiting 600 more
        // leaves 0; without credit hours, the hours credit is 0.
        var model = Model(EWatchTimeType.TimesOfDuration, productDebit: 3000, creditHours: 1);
        Assert.Equal(3600, model.WatchTimeInSecondsCreditForProduct);
        Assert.Equal(600, model.WatchTimeInSecondsBalanceForProduct);
        model.WatchTimeInSecondsDebitForProduct += 600;
        Assert.Equal(0, model.WatchTimeInSecondsBalanceForProduct);
        Assert.Equal(0, Model(EWatchTimeType.TimesOfDuration).WatchTimeInHoursCreditForProduct);
    }
}
