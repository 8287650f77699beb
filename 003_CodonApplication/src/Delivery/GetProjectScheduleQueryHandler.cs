/*
 * Returns views of all runs that the repository lists as active in a project, in the order it
 * lists them. Access is checked once. Presences and project settings are also read once and shared
 * by every view, instead of being fetched for each run.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetProjectScheduleQueryHandler(
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IWorkItemRepository workItems,
    IMilestoneRepository milestones,
    IRunRollbackRepository rollbacks,
    IJobApprovalRepository approvals,
    IRuntimePresence presence,
    IProjectSettingsRepository settings,
    IProjectAccessPolicy access,
    ICurrentUser currentUser,
    IJobWaitReasons waits,
    IUserDirectory users) : IQueryHandler<GetProjectScheduleQuery, IReadOnlyList<DevelopmentRunView>>
{
    public async Task<IReadOnlyList<DevelopmentRunView>> HandleAsync(GetProjectScheduleQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var active = await runs.ListActiveByProjectAsync(query.ProjectId, cancellationToken);
        var presences = await presence.ListAsync(cancellationToken);
        var projectSettings = await settings.GetAsync(query.ProjectId, cancellationToken);
        // One timestamp is taken for the whole list, so every view is built against the same
        // moment.
        var now = DateTimeOffset.UtcNow;
        var views = new List<DevelopmentRunView>(active.Count);
        // Views are built one at a time, each awaited in turn, and no active runs gives an empty
        // list.
        foreach (var run in active)
            views.Add(await DeliveryViews.BuildAsync(run, jobs, workItems, milestones, rollbacks, approvals, presences, projectSettings, now, currentUser.ExternalId, waits, users, cancellationToken));
        return views;
    }
}
