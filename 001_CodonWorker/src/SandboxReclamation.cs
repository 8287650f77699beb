/*
 * Turns Docker CLI text into numbers and picks which containers and images to reclaim. Size
 * strings become byte counts, listing lines become container IDs, and creation stamps become
 * offsets, falling back to now. Orphans are containers whose job ID is not tracked and whose
 * workspace mount lies strictly under the workspace root. Stale images are unused ones idle longer
 * than the retention period, and oversized selection drops least-recently-used unused images until
 * the total fits.
 */
using System.Globalization;

namespace Codon.Worker;

public sealed record ContainerCandidate(
    string Id,
    string Name,
    string JobId,
    long SizeBytes,
    string WorkspaceMountSource);

public sealed record ManagedImage(
    string Tag,
    long SizeBytes,
    DateTimeOffset LastUsedUtc,
    bool InUseByContainer);

public static class Reclamation
{
    /// <summary>
    /// Only the first whitespace token counts, so "1.5GB (virtual 2GB)" gives 1.5 × 1073741824 =
    /// 1610612736. Null or unparseable input gives 0, and an unknown unit multiplies by 1.
    /// </summary>
    public static long ParseDockerSize(string size)
    {
        var value = size?.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        return string.IsNullOrEmpty(value) || !TrySplit(value, out var number, out var unit)
            ? 0
            : (long)(number * Multiplier(unit));
    }

    public static IReadOnlyList<string> ContainerIds(string listed)
    {
        // Each trimmed line keeps its text before the first '|'. Lines whose first field is empty
        // are dropped.
        var ids = new List<string>();
        ids.AddRange(listed
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(line => line.Split('|', StringSplitOptions.None)[0])
            .Where(id => id.Length > 0));
        return ids;
    }

    /// <summary>
    /// The stamp and its offset must fit in the first 25 characters. Shorter or unmatched input
    /// yields the current time.
    /// </summary>
    public static DateTimeOffset ParseDockerCreatedAt(string value)
        => value.Length >= 25
                && DateTimeOffset.TryParseExact(
                    value[..25],
                    "yyyy-MM-dd HH:mm:ss zzz",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed)
            ? parsed
            : DateTimeOffset.UtcNow;

    public static IReadOnlyList<ContainerCandidate> SelectOrphanContainers(
        IReadOnlySet<string> trackedJobIds,
        IEnumerable<ContainerCandidate> containers,
        string workspaceRoot)
    {
        // The trailing separator is trimmed so IsUnderRoot appends exactly one, which leaves the
        // root itself unmatched.
        var root = Path.GetFullPath(workspaceRoot).TrimEnd(Path.DirectorySeparatorChar);
        return containers.Where(container => !trackedJobIds.Contains(container.JobId))
            .Where(container => IsUnderRoot(container.WorkspaceMountSource, root))
            .ToList();
    }

    public static IReadOnlyList<ManagedImage> SelectStaleImages(
        IEnumerable<ManagedImage> images,
        DateTimeOffset now,
        TimeSpan retention)
        => images.Where(image => !image.InUseByContainer)
            .Where(image => now - image.LastUsedUtc > retention)
            .ToList();

    public static IReadOnlyList<ManagedImage> SelectOversizedImages(
        IEnumerable<ManagedImage> images,
        long maxTotalBytes)
    {
        // A zero or negative limit turns size-based eviction off.
        if (maxTotalBytes <= 0)
        {
            return [];
        }

        // Sorting oldest first evicts least recently used images first. With a limit of 10 and
        // sizes 4, 5, 6, the total 15 drops to 11, then 6, so two images are selected.
        var candidates = images.Where(image => !image.InUseByContainer)
            .OrderBy(image => image.LastUsedUtc)
            .ToList();
        var total = candidates.Sum(image => image.SizeBytes);
        if (total <= maxTotalBytes)
        {
            return [];
        }

        var selected = new List<ManagedImage>();
        foreach (var image in candidates)
        {
            if (total <= maxTotalBytes)
            {
                break;
            }

            total -= image.SizeBytes;
            selected.Add(image);
        }

        return selected;
    }

    public static long ParseReclaimedSpace(string pruneOutput)
    {
        // The text after the marker goes to ParseDockerSize, so " 2.5MB" yields 2621440. Null
        // output or a missing marker yields 0.
        var marker = pruneOutput?.IndexOf("Total reclaimed space:", StringComparison.Ordinal) ?? -1;
        return marker < 0
            ? 0
            : ParseDockerSize(pruneOutput![(marker + "Total reclaimed space:".Length)..]);
    }

    private static bool TrySplit(string value, out double number, out string unit)
    {
        var index = 0;
        // Leading digits and dots form the number and the rest is the unit. With no leading digit
        // the split fails.
        while (index < value.Length && (char.IsDigit(value[index]) || value[index] == '.'))
        {
            index++;
        }

        number = double.TryParse(
            value[..index],
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var parsedNumber)
            ? parsedNumber
            : 0;
        unit = value[index..];
        return index > 0;
    }

    private static double Multiplier(string unit)
        => unit switch
        {
            "kB" => 1024d,
            "MB" => 1024d * 1024,
            "GB" => 1024d * 1024 * 1024,
            "TB" => 1024d * 1024 * 1024 * 1024,
            _ => 1
        };

    internal static bool IsUnderRoot(string? source, string root)
        => source is not null
            && Path.GetFullPath(source).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal);
}
