namespace Codon.Application.Storage;

/// <summary>
/// Disk-pressure thresholds and the cadence of the idle worker sweep.
/// Configuration (not a store setting): the storage thresholds are an
/// operator's operating choice alongside the other <c>Storage:*</c>
/// options.
/// </summary>
public sealed class StorageOptions
{
    /// <summary>
    /// Keys are read under this section, such as Storage:LowDiskFreePercent or Storage:HelperUrl.
    /// </summary>
    public const string SectionName = "Storage";

    /// <summary>
    /// Disk-pressure warning threshold: a target whose free space falls
    /// below this percentage of its disk is shown as low on disk.
    /// </summary>
    public int LowDiskFreePercent { get; set; } = 10;

    /// <summary>
    /// Critical threshold: below it the target shows critical.
    /// </summary>
    public int CriticalDiskFreePercent { get; set; } = 5;

    /// <summary>
    /// Paired thresholds for worker targets.
    /// </summary>
    public int WorkerLowDiskFreePercent { get; set; } = 10;

    /// <summary>
    /// The evaluator checks the critical level first. If a critical percent is not below its paired
    /// low percent, Low is never reported for those targets.
    /// </summary>
    public int WorkerCriticalDiskFreePercent { get; set; } = 5;

    /// <summary>
    /// Per-sweep switches for the reclaim scopes; every flag defaults on.
    /// </summary>
    public bool BuildCacheReclaimEnabled { get; set; } = true;

    public bool DanglingImageReclaimEnabled { get; set; } = true;

    public bool CodonImageReclaimEnabled { get; set; } = true;

    public bool ContainerLogReclaimEnabled { get; set; } = true;

    public bool StoppedContainerReclaimEnabled { get; set; } = true;

    /// <summary>
    /// The cleanup helper's URL: the control-plane host's own storage sweeps
    /// run there, not through a worker channel.
    /// </summary>
    public string HelperUrl { get; set; } = "http://cleanup:8082";

    /// <summary>
    /// Shared secret for the trusted cleanup helper. It is the same value
    /// the helper container was started with.
    /// </summary>
    public string HelperSecret { get; set; } = string.Empty;

    /// <summary>
    /// How often the control plane sweeps idle workers, in seconds. Once per
    /// hour by default; <see cref="WorkerReclaimInterval"/> is the typed view
    /// of it.
    /// </summary>
    public int WorkerReclaimIntervalSeconds { get; set; } = 3600;

    /// <summary>The worker sweep cadence, from <see cref="WorkerReclaimIntervalSeconds"/>.</summary>
    public TimeSpan WorkerReclaimInterval => TimeSpan.FromSeconds(WorkerReclaimIntervalSeconds);
}
