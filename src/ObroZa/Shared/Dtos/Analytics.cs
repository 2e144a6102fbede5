/*
 * Entity classes for the local analytics tables. Rows of one content are matched by content,
 * product, user and activation id together. Each table has an int primary key, and a value of 0
 * means the row has not been saved yet.
 */
using System.ComponentModel.DataAnnotations;

namespace ObroZa.Shared.Dtos;

/// <summary>A user's totals for one content of an activation.</summary>
public class Analytics21
{
    /// <summary>
    /// An int key is generated by the database on insert by EF Core convention.
    /// </summary>
    [Key]
    public int Id { get; set; }
    public int ContentId { get; set; }
    public int ProductId { get; set; }
    public int TenantId { get; set; }
    public int ActivationId { get; set; }
    public int UserId { get; set; }
    public long AdditionalOpens { get; set; }
    public long ConsumedOpens { get; set; }
    public long AdditionalWatchTime { get; set; }
    public long ConsumedWatchTime { get; set; }
    public DateTimeOffset LastPlayedAt { get; set; }
}

/// <summary>The opens and watch time of one content on this device.</summary>
public class AnalyticsDetails21
{
    /// <summary>
    /// An underscore name is outside EF Core's key naming convention, so [Key] is what makes this
    /// the primary key.
    /// </summary>
    [Key]
    public int _Id { get; set; }
    public Guid SyncId { get; set; }
    public int ContentId { get; set; }
    public int ProductId { get; set; }
    public int TenantId { get; set; }
    public int ActivationId { get; set; }
    public int UserId { get; set; }
    public long OpensDetails { get; set; }
    public long WatchTimeInSecondsDetails { get; set; }
    public DateTimeOffset StartDateTimeDetails { get; set; }
    public DateTimeOffset EndDateTimeDetails { get; set; }
}

/// <summary>One viewing session.</summary>
public class AnalyticsLog21
{
    /// <summary>
    /// Generated on insert; DataService returns it after saving a new log.
    /// </summary>
    [Key]
    public int Id { get; set; }
    public Guid SyncId { get; set; }
    public bool Sync { get; set; }
    public DateTimeOffset SyncDate { get; set; }
    public int ContentId { get; set; }
    public int ProductId { get; set; }
    public int ContentKey { get; set; }
    public int TenantId { get; set; }
    public int ActivationId { get; set; }
    public int UserId { get; set; }
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset EndedAt { get; set; }
    /// <summary>
    /// Summed over an activation's logs to give the watch-time debit against the product's credit.
    /// </summary>
    public long WatchDurationInSeconds { get; set; }
    public string? DeviceName { get; set; }
    public string? DeviceIdeom { get; set; }
    public string? DeviceType { get; set; }
    public string? PublicIpAddress { get; set; }
}
