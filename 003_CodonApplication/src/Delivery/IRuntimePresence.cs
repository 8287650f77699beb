namespace Codon.Application.Delivery;

/// <summary>The instance's workers, one snapshot each — identity before transport. The record is
/// durable and the roster is small, so the reading is the records themselves (no per-request
/// connection count): one query yields every worker, their current-process transport, the jobs each
/// holds, and the capabilities each answers to. Never refreshes
/// <see cref="Domain.Delivery.WorkerNode.LastSeenAt"/> — disconnect is exactly what goes stale.</summary>
public interface IRuntimePresence
{
    /// <summary>
    /// One query over the worker records. Reading never touches LastSeenAt, so polling this does
    /// not mask a disconnect.
    /// </summary>
    Task<IReadOnlyCollection<WorkerPresence>> ListAsync(CancellationToken cancellationToken = default);
}
