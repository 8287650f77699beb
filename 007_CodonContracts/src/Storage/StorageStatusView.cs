/*
 * Immutable records composing one storage status snapshot, with disk figures per host, database
 * availability and size with its largest tables, and the low-disk free-percentage threshold
 * carried alongside.
 */
namespace Codon.Contracts.Storage;

public sealed record DatabaseTableView(string Name, long SizeBytes);

/// <summary>
/// Problem and SizeBytes are nullable, so a database entry can be given without them.
/// </summary>
public sealed record DatabaseStatusView(
    bool Available,
    string? Problem,
    long? SizeBytes,
    IReadOnlyList<DatabaseTableView> LargestTables);

public sealed record HostDiskView(
    string Host,
    string Volume,
    long FreeBytes,
    long TotalBytes,
    bool LowSpace,
    string RecommendedAction);

public sealed record StorageStatusView(
    IReadOnlyList<HostDiskView> Hosts,
    DatabaseStatusView Database,
    int LowDiskFreePercent);
