using System.Collections.Generic;

namespace Codon.Application.Storage;

/// <summary>
/// One disk and how full it is.
/// </summary>
public readonly record struct DiskSample(string Host, string Volume, long FreeBytes, long TotalBytes);

/// <summary>
/// Decides <c>LowDiskPercent</c> crossings across successive samples, so the caller
/// can raise one operator alert when a volume falls below the threshold rather than
/// one per poll while it stays there.
/// </summary>
/// <remarks>
/// It holds cross-poll state, so <see cref="Update"/> is not concurrency-safe and
/// must be driven from a single task.
/// </remarks>
public sealed class LowDiskEvaluator
{
    private readonly HashSet<string> alerting = [];
    private bool seeded;

    /// <summary>Whether one volume is under the configured threshold.</summary>
    public static bool IsLow(long freeBytes, long totalBytes, int lowDiskFreePercent) =>
        StorageThresholdEvaluator.IsBelow(freeBytes, totalBytes, lowDiskFreePercent);

    /// <summary>
    /// Folds one round of samples into the tracked set and reports whether the
    /// alert-worthy signature changed.
    /// </summary>
    /// <remarks>
    /// The signature is the *set* of volumes currently low, not their free-byte
    /// counts — counts move on every write and would turn a steady low disk into a
    /// fresh alert each poll. The first round always reports a change.
    /// </remarks>
    public bool Update(IReadOnlyList<DiskSample> samples, int lowDiskFreePercent)
    {
        // The comparison is ordinal, so volume names differing only in case count as separate
        // volumes.
        var low = new HashSet<string>(System.StringComparer.Ordinal);

        foreach (DiskSample sample in samples)
        {
            if (IsLow(sample.FreeBytes, sample.TotalBytes, lowDiskFreePercent))
            {
                // Duplicate samples for one volume collapse into a single key, e.g. host "h1" and
                // volume "/data" give "h1|/data".
                low.Add(Key(sample));
            }
        }

        // The first round reports a change even with nothing low, so the caller gets a baseline.
        // An empty round after low volumes also reports a change.
        bool changed = !seeded || !low.SetEquals(alerting);
        seeded = true;

        // The set is replaced, not merged. A recovered volume drops out and alerts again if it
        // falls back below.
        alerting.Clear();
        foreach (string key in low)
        {
            alerting.Add(key);
        }

        return changed;
    }

    private static string Key(DiskSample sample) => $"{sample.Host}|{sample.Volume}";
}
