using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Drives one reclaim request down the worker's live control channel and waits for its
/// responses — the transport half of capacity reclaim, so the eviction policy stays a plain
/// function over values and the channel shape lives next to the config it ships.</summary>
public interface IWorkerReclaimChannel
{
    /// <summary>
    /// Ships a reclaim request carrying the worker's authenticator factor list and waits, bounded
    /// by <see cref="RemoteCodingOptions.ApprovalAskTimeoutSeconds"/>, for the worker's first
    /// response to that id — or sees it leave, or the window close — so a worker without the
    /// feature simply doesn't answer and the caller terminates it.
    /// </summary>
    /// <returns>
    /// <see cref="WorkerReclaimResponse.Declined"/> is a cooperating worker's answer; the other
    /// outcomes mean the reclaim went unanswered, which the caller treats the same as a decline.
    /// </returns>
    Task<WorkerReclaimDelivery> ReclaimAsync(WorkerNodeId workerNodeId, Guid requestId, IReadOnlyList<string> scopes, CancellationToken cancellationToken);
}
