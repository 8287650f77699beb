using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Persistence for <see cref="Screenshot"/> artifacts — the list the activity feed embeds
/// (one query per page, not per job) and the single read the serve endpoint resolves the body and
/// content type from.</summary>
public interface IScreenshotRepository
{
    /// <summary>
    /// Loads the full artifact, including a body that can run to megabytes. Listings should use
    /// ListByProjectAsync, which leaves the body out.
    /// </summary>
    Task<Screenshot> GetAsync(ScreenshotId id, CancellationToken cancellationToken = default);

    /// <summary>The project's screenshot metadata (body excluded), newest first — one query per page.</summary>
    Task<IReadOnlyList<ScreenshotInfo>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues the insert only. The persisting caller then runs PruneAsync, which holds the project
    /// to its newest screenshots.
    /// </summary>
    void Add(Screenshot screenshot);

    /// <summary>Drops everything but the newest <paramref name="keep"/> screenshots of the project —
    /// the per-project LRU cap on top of the age TTL — in a bulk delete by filter: a captured image
    /// can run to megabytes, so loading them one by one to delete them would be needlessly heavy.
    /// Only the persisting caller invokes it (capture flow or worker ingest), so raw SQL without
    /// concurrency tokens is the right shape; the pruned ids surface on the next read (the activity
    /// payload embeds every surviving screenshot and the storage sweep re-reads the set), so no
    /// eviction event is published.</summary>
    Task PruneAsync(ProjectId projectId, int keep, CancellationToken cancellationToken = default);
}
