using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Persistence for <see cref="WorkerStorageReclaim"/> — the per-worker storage audit log. Worker-level
/// reclaims (the worker's own image/container prune and build-disk clean) land here from the node's
/// `node-report` reports; project-scoped reclaims (its per-conversation agent-session compaction)
/// land in the project's sibling ledger, <see cref="IStorageReclaimRepository"/>. The instance
/// settings storage panel reads both per worker, merged by recency.
/// </summary>
public interface IWorkerStorageReclaimRepository
{
    /// <summary>The worker's most recent reclaim steps (newest first) — the settings storage panel's
    /// recent-reclaims list — capped at <paramref name="limit"/>. One worker's steps only; a
    /// worker's report never reads another's ledger.</summary>
    Task<IReadOnlyList<WorkerStorageReclaim>> ListByWorkerAsync(WorkerNodeId workerNodeId, int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Appends one step to this worker's own ledger. Project-scoped reclaims go to
    /// IStorageReclaimRepository instead; otherwise the per-worker list would mix in the other
    /// ledger's steps.
    /// </summary>
    void Add(WorkerStorageReclaim reclaim);
}
