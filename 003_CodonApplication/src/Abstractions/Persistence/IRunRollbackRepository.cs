using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Rollback records — the worktree snapshot taken before each wave — for the runs being
/// rolled back. Keyed by run, so the resume sweep can batch one query for the page of runs on screen.</summary>
public interface IRunRollbackRepository
{
    /// <summary>The record for one run, or <c>null</c> when the run has no wave snapshot (it never
    /// reached a wave; recovery falls to repository history).</summary>
    Task<RunRollbackRecord> GetByRunAsync(DevelopmentRunId runId, CancellationToken cancellationToken = default);

    /// <summary>Records for the given runs in one query. Runs without a snapshot are simply absent from
    /// the result — the caller decides whether a missing entry means "not rollable" or "nothing to roll back".</summary>
    Task<IReadOnlyList<RunRollbackRecord>> ListByRunIdsAsync(IReadOnlyCollection<DevelopmentRunId> runIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// Queues the snapshot taken before a wave. A run without one reads as null from GetByRunAsync
    /// and is absent from ListByRunIdsAsync.
    /// </summary>
    void Add(RunRollbackRecord record);
}
