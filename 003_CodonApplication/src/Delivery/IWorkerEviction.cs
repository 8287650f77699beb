using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Evicts a worker — deletes its records while preserving work product — and then lets the
/// queue backfill onto the reduced capacity. The abstraction the token-revocation policy depends on:
/// the eviction mechanics live in the worker endpoints, but the decision to evict belongs with the
/// settings flow, which reaches here.</summary>
public interface IWorkerEviction
{
    /// <summary>Evicts the worker: disposes its jobs per <paramref name="disposition"/> and deletes its
    /// node and token records. Every write the policy's result depends on is committed before the
    /// queue backfill runs, so a backfill failure can't leave the caller reporting a failed eviction;
    /// a record that vanished mid-flight (the worker's own reconnect withdrew it) is not an error, and
    /// a backfill failure is logged rather than thrown for the same reason. The worker's live
    /// connections drop on their next write attempt, landing on a closed channel.</summary>
    Task EvictAsync(WorkerNodeId workerId, WorkDisposition disposition, CancellationToken cancellationToken);
}
