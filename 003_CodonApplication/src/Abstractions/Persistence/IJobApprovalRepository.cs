using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Approval status changes only through the conditional writes below (decide and expire), and each
/// settles a pending row at most once.
/// </summary>
public interface IJobApprovalRepository
{
    /// <summary>
    /// Queues the insert. A second row with the same job and request id fails at save on the unique
    /// index, so call GetByRequestAsync first.
    /// </summary>
    void Add(JobApproval approval);

    /// <summary>The approval for a specific request id, or <c>null</c>. A duplicate request id is
    /// rejected by the unique index, so the caller checks first to return the race-winner instead.</summary>
    Task<JobApproval> GetByRequestAsync(JobId jobId, string requestId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every approval row of the job, whatever its status. Use FindPendingJobIdsAsync when all you
    /// need is whether a pending row exists.
    /// </summary>
    Task<IReadOnlyList<JobApproval>> ListByJobAsync(JobId jobId, CancellationToken cancellationToken = default);

    /// <summary>Records the engineer's decision — but only while the row is still pending, so the
    /// first decision wins and a second returns <c>false</c> rather than overwriting it (mirrors the
    /// job claim). Expiry is the same conditional write, so a decision can't race a timeout either.</summary>
    Task<bool> TryDecideAsync(JobApprovalId id, bool approved, string decidedBy, CancellationToken cancellationToken = default);

    /// <summary>Expires every pending approval of the job — its run reached a terminal state without
    /// the engineer deciding (cancelled, failed, superseded), so there is nothing left to decide for
    /// and the destination must not stay listed as awaiting approval indefinitely. Returns the rows
    /// it expired (empty when there were none pending) so the caller can dismiss the pushed alert on
    /// each paired device rather than leave it standing over a decision that no longer exists.</summary>
    Task<IReadOnlyList<JobApproval>> ExpirePendingByJobAsync(JobId jobId, CancellationToken cancellationToken = default);

    /// <summary>Which of the given jobs still have a pending approval row — one batched existence
    /// check (indexed by <c>(JobId, Status)</c>) rather than a per-job query. No badge today ⇒ the
    /// whole activity surface skips the join.</summary>
    Task<IReadOnlySet<JobId>> FindPendingJobIdsAsync(IReadOnlyCollection<JobId> jobIds, CancellationToken cancellationToken = default);
}
