namespace Codon.Contracts.Storage;

/// <summary>
/// Host disk usage, for the storage settings page.
/// This is the host filesystem that holds Docker's storage, or the Codon data
/// path when the Docker engine cannot be reached.
/// </summary>
public sealed record DiskUsageView(long FreeBytes, long TotalBytes);

/// <summary>
/// One host Docker image. <c>Family</c> is the image repository relative to the
/// Codon GHCR owner — an image of that family is one Codon can recreate itself,
/// so the page restricts its reclaim action to these.
/// </summary>
public sealed record HostImageView(
    string Id,
    IReadOnlyList<string> Tags,
    long SizeBytes,
    string Family,
    bool Dangling);

/// <summary>
/// Docker image usage on the host image store.
/// </summary>
public sealed record HostImageUsageView(
    long CodonFamilyBytes,
    long OtherBytes,
    long TotalBytes,
    IReadOnlyList<HostImageView> Images);

/// <summary>
/// One container's json-file log on the host. A missing log is zero bytes with a
/// null name and <c>Stopped</c> set — the container no longer exists, so its log
/// is reclaimable space that no per-container intent would ever reach.
/// </summary>
public sealed record HostContainerLogView(
    string ContainerId,
    string? Name,
    long SizeBytes,
    bool Stopped);

/// <summary>
/// Container log usage on the host log store.
/// </summary>
public sealed record HostLogUsageView(long TotalBytes, IReadOnlyList<HostContainerLogView> Logs);

/// <summary>
/// One host volume. <c>Protected</c> marks a volume that is not a reclaim candidate.
/// Protected volumes are listed as well: the page shows what is protected and why,
/// not just what it may delete.
/// <c>SizeBytes</c> is null when Docker could not measure the volume.
/// </summary>
public sealed record HostVolumeView(
    string Name,
    string Owner,
    long? SizeBytes,
    bool Protected);
