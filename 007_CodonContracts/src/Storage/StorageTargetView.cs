/*
 * Per-target storage snapshot: disk, categories, database and volume usage, threshold level,
 * staleness, reclaim status and report time.
 */
namespace Codon.Contracts.Storage;

public sealed record StorageTargetView(
    string Id,
    string Name,
    string Kind,
    DiskUsageView Disk,
    IReadOnlyList<StorageCategoryView> Categories,
    DatabaseStatusView Database,
    VolumeUsageView CopilotVolume,
    StorageThresholdLevel Threshold,
    bool Stale,
    bool Reclaiming,
    DateTimeOffset? ReportedAtUtc);
