namespace Codon.Application.Delivery;

/// <summary>Reaches the engineer's paired phone to tell it a run outcome the slide-in cannot — the
/// run only ever ran on the cluster. Not worker transport (paired devices are identities, not
/// supervised processes, and the hub reaches them over the long-lived connection they already
/// hold), so it sits in Delivery beside <see cref="IWorkerEviction"/> rather than in
/// Instance.</summary>
public interface IDeviceRuntimeNoticeSignaller
{
    /// <summary>Sends the run's outcome notice — its kind, title, message and the link it opens — to
    /// the runtime devices paired for the project.</summary>
    Task SignalRunOutcomeAsync(string projectId, Guid runId, string kind, string title, string message, string actionUri, CancellationToken cancellationToken);
}
