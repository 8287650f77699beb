using Codon.Contracts.Storage;
using Codon.Domain.Delivery;

namespace Codon.Application.Storage;

/// <summary>
/// The host-owned storage inventory feeding cleanup dashboards, updated by worker reports and reclaim
/// notifications.
/// </summary>
public interface IStorageInventory
{
    /// <summary>The latest inventory view.</summary>
    StorageInventoryView Current { get; }

    /// <summary>A worker reported its storage.</summary>
    Task NotifyWorkerReportedAsync(WorkerNodeId workerNodeId, CancellationToken cancellationToken);

    /// <summary>A reclaim started on a target.</summary>
    Task NotifyReclaimStartedAsync(string targetId, CancellationToken cancellationToken);

    /// <summary>A reclaim finished on a target.</summary>
    Task NotifyReclaimCompletedAsync(string targetId, CancellationToken cancellationToken);
}
