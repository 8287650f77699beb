namespace Codon.Application.Providers;

/// <summary>
/// Tunes the repository-read cache and the timeout on provider calls.
/// </summary>
public sealed class RepositoryOptions
{
    /// <summary>
    /// Configuration section these options are read from. CacheMaxBytes defaults to 32L * 1024 *
    /// 1024 = 33,554,432 bytes, and the L suffix keeps that product in 64-bit arithmetic.
    /// </summary>
    public const string SectionName = "Repository";

    /// <summary>Seconds a single provider call may take before we give up on it.</summary>
    public int ProviderTimeoutSeconds { get; set; } = 15;

    /// <summary>Maximum entries kept for each independently-cached repository read (tree, blob, issue thread, …).</summary>
    public int CacheMaxEntries { get; set; } = 512;

    /// <summary>Maximum bytes of content the repository read cache will hold across those entries.</summary>
    public long CacheMaxBytes { get; set; } = 32L * 1024 * 1024;

    /// <summary>Seconds an immutable-by-SHA read (tree, blob, file, issue thread) is served from cache before revalidation.</summary>
    public int CacheTtlSeconds { get; set; } = 3600;

    /// <summary>
    /// Seconds a mutable read resolved against a branch name (issue/MR lists, default ref) is served from cache.
    /// Kept short so a newly-pushed commit surfaces with no further action; SHA-qualified reads ignore this.
    /// </summary>
    public int RefTtlSeconds { get; set; } = 30;
}
