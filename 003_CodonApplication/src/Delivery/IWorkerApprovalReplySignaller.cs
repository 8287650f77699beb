using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Pushes a decided approval down the worker's open control channel, so a step the worker is parked
/// on (paced work, an agent waiting to post its PR) proceeds without a poll round-trip. Like the
/// job signaller, this is a wake-up, not the durable answer — the worker re-checks GitHub once it
/// acts, and its poll still decides whenever no channel is open (an old agent, a reconnect window).
/// </summary>
public interface IWorkerApprovalReplySignaller
{
    /// <returns>True when the worker is connected and the reply was sent.</returns>
    Task<bool> SendApprovalReplyAsync(WorkerNodeId workerId, string requestId, bool approved, string decidedBy, CancellationToken cancellationToken);
}
