using Codon.Domain.Delivery;

namespace Codon.Application.Projects;

/// <summary>
/// Pulls the useful part of a job failure out of its persisted detail: <i>consecutive failures</i>
/// and <i>the most recent failure's cause</i>. Shared by <see cref="GetProjectHealthQueryHandler"/> and the MCP
/// resource.
/// </summary>
internal static class JobFailures
{
    /// <summary>
    /// The limit counts UTF-16 characters after trimming, not bytes.
    /// </summary>
    private const int MaxErrorLength = 300;

    /// <summary>The most recently completed failed job among the given jobs.</summary>
    /// <remarks>
    /// Jobs are ordered by completion time (creation time when not completed), then by creation time, newest first;
    /// the first failed one is returned, whose <c>Detail</c> reports the most recent failure's cause.
    /// </remarks>
    public static Job? MostRecentlyFailed(IReadOnlyList<Job> jobs) =>
        jobs
            .Where(job => job.Status is JobStatus.Failed)
            .OrderByDescending(job => job.CompletedAt ?? job.CreatedAt)
            .ThenByDescending(job => job.CreatedAt)
            .FirstOrDefault();

    /// <summary>
    /// Trims, and caps, the cause a failure carries, so a bounded summary is reported rather than a raw stream.
    /// Blank (typically <see langword="null"/>) causes read as an explicit <c>null</c>, never an empty string.
    /// </summary>
    public static string? TruncateError(string? value)
    {
        // Null, empty and whitespace-only causes all come back as null.
        if (string.IsNullOrWhiteSpace(value)) return null;
        string trimmed = value.Trim();
        // For example, a cause that is 450 characters after trimming is cut to its first 300. A
        // 300-character cause is returned whole.
        return trimmed.Length <= MaxErrorLength ? trimmed : trimmed[..MaxErrorLength];
    }
}
