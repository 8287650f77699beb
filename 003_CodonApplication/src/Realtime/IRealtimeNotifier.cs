using Codon.Contracts.Assistant;
using Codon.Contracts.Delivery;
using Codon.Contracts.Docs;
using Codon.Contracts.Projects;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Realtime;

/// <summary>
/// Pushes realtime events by project group: each is sent only to users who can see
/// that project, so one project's activity never reaches another project's members.
/// </summary>
public interface IRealtimeNotifier
{
    /// <summary>
    /// Sends only an event type to the project's group, with no payload.
    /// </summary>
    Task PublishAsync(ProjectId projectId, string eventType, CancellationToken cancellationToken = default);
    Task PublishProjectOverviewChangedAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This and the next two carry a typed payload alongside the project id.
    /// </summary>
    Task PublishSettingsChangedAsync(ProjectId projectId, SettingsChangedEvent settings, CancellationToken cancellationToken = default);
    Task PublishDocsChangedAsync(ProjectId projectId, DocsChangedEvent docsChanged, CancellationToken cancellationToken = default);
    Task PublishRunFlaggedAsync(ProjectId projectId, RunFlaggedEvent runFlagged, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no project id, so this event is not addressed to a single project's group.
    /// </summary>
    Task PublishInstanceSettingsChangedAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends the assistant's current activity state for the project.
    /// </summary>
    Task PublishAssistantActivityAsync(ProjectId projectId, AssistantActivityState state, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes no project id. It is the global signal the run view's fleet check listens to.
    /// </summary>
    Task PublishWorkersChangedAsync(CancellationToken cancellationToken = default);

    /// <summary>Tells a device-pinned user that the special-tools check-in they're
    /// watching has new reports. (The run view's fleet check uses
    /// <see cref="PublishWorkersChangedAsync"/>, since that view is global.)</summary>
    Task PublishToolReportsChangedAsync(CancellationToken cancellationToken = default);

    /// <summary>Tells the indicator group that a computer's presence changed — a sweep
    /// went stale or current again, or a worker registered or forgot a decision.</summary>
    Task PublishDevicePresenceChangedAsync(string ownerExternalId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes one batch of live-view events for a running job. Delivery is
    /// fire-and-forget for a connected viewer: each batch goes out the instant it
    /// forms, with no acknowledgement and no special case when there is no viewer.
    /// Every event is still recorded as a job delta, which is what lets a later
    /// viewer reconstruct the stream and a disconnect lose nothing.
    /// </summary>
    Task PublishJobDeltaAsync(
        string jobId,
        JobDeltaView delta,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Pushes one notification to every user who can see <paramref name="projectId"/>'s
    /// project. Approvals are the only notification that asks for a decision.
    /// </summary>
    Task PublishNotificationAsync(
        ProjectId projectId,
        AppNotification notification,
        CancellationToken cancellationToken = default);

    /// <summary>Tells one user every notification of theirs was cleared.</summary>
    Task PublishNotificationsClearedAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Dismisses the approval notification a job raised, once it is answered.</summary>
    Task ResolveApprovalNotificationAsync(
        ProjectId projectId,
        JobId jobId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Flushes the live stream pending for one job immediately.
    /// Called when a job ends so the viewer sees its final frames rather than
    /// waiting out the current batch window. Only a connected viewer receives
    /// the batch; nothing buffers for a future viewer and no group is built.
    /// </summary>
    Task FlushJobStreamAsync(
        string jobId,
        CancellationToken cancellationToken = default) => Task.CompletedTask;
}
