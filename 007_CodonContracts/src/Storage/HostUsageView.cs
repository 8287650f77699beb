/*
 * Immutable record bundling two disk views, image and log usage, two raw byte counts and a list of
 * volumes.
 */
namespace Codon.Contracts.Storage;

public sealed record HostUsageView(
    DiskUsageView DockerRoot,
    DiskUsageView Deployment,
    HostImageUsageView Images,
    long BuildCacheBytes,
    long ContainerWritableLayerBytes,
    HostLogUsageView ContainerLogs,
    IReadOnlyList<HostVolumeView> Volumes);
