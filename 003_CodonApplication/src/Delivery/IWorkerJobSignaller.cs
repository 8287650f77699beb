using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Pushes the one-retry cooperative-stop command down the channel of the worker that owns the job.
/// A wake-up, not the authoritative transition — the command's delivery records the durable
/// claiming→cancelling move, and any disconnect window recovers through the heartbeat advisory or
/// lease expiry. The worker id names the worker that accepted the take-over grace (item 4d).
/// </summary>
public interface IWorkerJobSignaller
{
    /// <summary>
    /// Only wakes the worker. A missed or failed send is recovered by the heartbeat advisory or
    /// lease expiry.
    /// </summary>
    Task StopJobAsync(JobId jobId, WorkerNodeId workerId, CancellationToken cancellationToken);
}
