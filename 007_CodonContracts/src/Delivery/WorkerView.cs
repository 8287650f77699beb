namespace Codon.Contracts.Delivery;

/// <summary>
/// A worker enrollment token with its use history. Kind distinguishes the
/// shared pool from a device link; a device's assigned node and its node's live
/// state ride along when it holds one. The platform names where a worker can
/// run; backends names which are installed; containerFeatures reports whether
/// its node can run docker container jobs.
/// </summary>
public sealed record WorkerView(
    Guid TokenId,
    string Kind,
    string Label,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastUsedAt,
    bool Revoked,
    bool Active,
    Guid? NodeId,
    string Connection,
    string? WorkerName,
    IReadOnlyList<string> Labels,
    int Capacity,
    int Running,
    bool Draining,
    DateTimeOffset? LastHeartbeatAt,
    string Platform,
    IReadOnlyList<string> Backends,
    bool? ContainerFeatures,
    string OwnerName,
    long? DockerFreeBytes,
    long? DockerTotalBytes,
    long? WorkspaceFreeBytes,
    long? WorkspaceTotalBytes,
    IReadOnlyList<WorkerStorageCategoryView> Storage)
{
    /// <summary>
    /// Kind value for a shared pool token. Being const, it is copied into calling assemblies at
    /// compile time, so renaming it requires rebuilding every assembly that uses it.
    /// </summary>
    public const string PoolKind = "pool";
    /// <summary>
    /// Kind value for a device link token.
    /// </summary>
    public const string DeviceKind = "device";
}
