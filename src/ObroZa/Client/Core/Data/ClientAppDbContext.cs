/*
 * Entity Framework Core context over the analytics tables and the stored download packages.
 * DataService creates a short-lived instance per call through a context factory.
 */
using Microsoft.EntityFrameworkCore;
using ObroZa.Shared.Dtos;
using ObroZa.Shared.Dtos.Download;

namespace ObroZa.Client.Core.Data;

/// <summary>The app's local SQLite database.</summary>
public class ClientAppDbContext(DbContextOptions<ClientAppDbContext> options) : DbContext(options)
{
    public DbSet<Analytics21> Analytics21 { get; set; } = default!;
    public DbSet<AnalyticsDetails21> AnalyticsDetails21 { get; set; } = default!;
    public DbSet<AnalyticsLog21> AnalyticsLog21 { get; set; } = default!;
    public DbSet<DownloadPackageDto> DownloadPackages { get; set; } = default!;

    /// <summary>
    /// Package ids are the content ids the app supplies, so EF Core must not generate them. Without
    /// this, an int key would be treated as store-generated on insert.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder) =>
        modelBuilder.Entity<DownloadPackageDto>().Property(package => package.Id).ValueGeneratedNever();
}
