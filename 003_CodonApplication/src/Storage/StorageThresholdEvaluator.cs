using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Classifies a disk-pressure reading against the configured thresholds.
/// </summary>
public static class StorageThresholdEvaluator
{
    /// <summary>
    /// The level a reading against a target's own thresholds falls into.
    /// </summary>
    public static StorageThresholdLevel LevelOf(long freeBytes, long totalBytes, int warningPercent, int criticalPercent)
    {
        // A zero or negative total counts as None rather than critical.
        if (totalBytes <= 0)
            return StorageThresholdLevel.None;

        if (IsBelow(freeBytes, totalBytes, criticalPercent))
            return StorageThresholdLevel.Critical;
        return IsBelow(freeBytes, totalBytes, warningPercent) ? StorageThresholdLevel.Warning : StorageThresholdLevel.None;
    }

    /// <summary>
    /// Integer cross-multiplication avoids fractions. With 4 of 100 GiB free at 5%: 400 &lt; 500,
    /// so it is below. Exactly 5% free is not below.
    /// </summary>
    public static bool IsBelow(long freeBytes, long totalBytes, int percent) =>
        totalBytes > 0 && freeBytes * 100 < totalBytes * percent;
}
