/*
 * Reads and writes the local analytics rows. Each call creates its own ClientAppDbContext from the
 * factory and disposes it when the call ends, so no tracked entities carry over between calls.
 * Lookups match a row on content, product, user and activation id together. Both saves go through
 * Save, which picks insert or update from the row's key.
 */
using Microsoft.EntityFrameworkCore;
using ObroZa.Client.Core.Data;
using ObroZa.Client.Core.Services.Contracts;
using ObroZa.Shared.Dtos;

namespace ObroZa.Client.Core.Services;

public class DataService(IDbContextFactory<ClientAppDbContext> dbContextFactory) : IDataService
{
    public async Task<Analytics21?> GetAnalytics21ById(int contentId, int productId, int userId, int activationId)
    {
        await using var dbContext = await dbContextFactory.CreateDbContextAsync();
        return await dbContext.Analytics21.FirstOrDefaultAsync(a => a.ContentId == contentId && a.ProductId == productId && a.UserId == userId && a.ActivationId == activationId);
    }

    public async Task<AnalyticsDetails21?> GetAnalyticsDetailsById(int contentId, int productId, int userId, int activationId)
    {
        await using var dbContext = await dbContextFactory.CreateDbContextAsync();
        return await dbContext.AnalyticsDetails21.FirstOrDefaultAsync(a => a.ContentId == contentId && a.ProductId == productId && a.UserId == userId && a.ActivationId == activationId);
    }

    public async Task<int> SaveAnalyticsDetails(AnalyticsDetails21 analyticsDetails)
    {
        // After SaveChangesAsync, EF Core has written the generated key back into _Id for a new
        // row, so the returned value is the new id. For an existing row it is unchanged.
        await Save(analyticsDetails, analyticsDetails._Id);
        return analyticsDetails._Id;
    }

    public async Task<int> SaveAnalyticsLog(AnalyticsLog21 analyticsLog)
    {
        await Save(analyticsLog, analyticsLog.Id);
        return analyticsLog.Id;
    }

    public async Task<long> WatchTimeInSecondsDebitForProductByActivationId(int activationId)
    {
        await using var dbContext = await dbContextFactory.CreateDbContextAsync();
        // EF Core gives 0 when no log matches, so an activation without logs has no debit.
        // Example: logs of 120 and 300 seconds give 420.
        return await dbContext.AnalyticsLog21.Where(log => log.ActivationId == activationId).SumAsync(log => log.WatchDurationInSeconds);
    }

    private async Task Save<T>(T row, int id) where T : class
    {
        await using var dbContext = await dbContextFactory.CreateDbContextAsync();
        // A key of 0 marks a row never saved, so it is added and the database assigns its id. Any
        // other key is attached as modified and every column is overwritten; if no row has that
        // id, SaveChangesAsync throws.
        if (id == 0)
            dbContext.Add(row);
        else
            dbContext.Update(row);
        await dbContext.SaveChangesAsync();
    }
}
