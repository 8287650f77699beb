using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Append-only log of events for delivery <see cref="Job"/>s.
/// </summary>
public interface IJobEventLog
{
    /// <summary>The upper bound applied by <see cref="ClampFetchLimit"/>.</summary>
    public const int MaxFetchLimit = 200;

    /// <summary>
    /// Appends a new event of <paramref name="kind"/> to <paramref name="jobId"/>'s log.
    /// </summary>
    Task<JobEvent> AppendAsync(
        JobId jobId,
        string kind,
        string? text = null,
        string? data = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Events for <paramref name="jobId"/> with <c>Seq &gt; afterSeq</c>, at most
    /// <paramref name="limit"/> items.
    /// </summary>
    Task<IReadOnlyList<JobEvent>> ListSinceAsync(
        JobId jobId,
        long afterSeq,
        int limit = 0,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Events for <paramref name="jobId"/> with <c>Seq &lt; beforeSeq</c>, at most
    /// <paramref name="limit"/> items.
    /// </summary>
    Task<IReadOnlyList<JobEvent>> ListBeforeAsync(
        JobId jobId,
        long beforeSeq,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The most-recent status event for each of <paramref name="jobIds"/>.
    /// </summary>
    Task<IReadOnlyList<JobEvent>> ListLatestStatusAsync(
        IReadOnlyCollection<JobId> jobIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The most-recent <paramref name="limit"/> events across <paramref name="jobIds"/>.
    /// </summary>
    Task<IReadOnlyList<JobEvent>> ListRecentByJobIdsAsync(
        IReadOnlyCollection<JobId> jobIds,
        int limit,
        CancellationToken cancellationToken = default);

    /// <summary>Clamps <paramref name="limit"/> to the range 0..<see cref="MaxFetchLimit"/>.</summary>
    public static int ClampFetchLimit(int limit) => Math.Clamp(limit, 0, MaxFetchLimit);
}
