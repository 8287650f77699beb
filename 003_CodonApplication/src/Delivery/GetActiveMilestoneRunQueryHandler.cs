/*
 * Returns a project's view of a milestone's development run, or null when there is none. The
 * access check runs first, and then the run the repository gives for the milestone is loaded.
 * Presences, project settings, the current UTC time and the caller's external id go with it to
 * DeliveryViews.BuildAsync, which builds the view from the injected repositories.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetActiveMilestoneRunQueryHandler(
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
    IUserDirectory users) : IQueryHandler<GetActiveMilestoneRunQuery, DevelopmentRunView?>
{
    public async Task<DevelopmentRunView?> HandleAsync(GetActiveMilestoneRunQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var run = await runs.GetLatestByMilestoneAsync(query.MilestoneId, cancellationToken);
        // A run that belongs to another project is treated like no run, so a milestone id alone
        // cannot reach across projects.
        if (run is null || run.ProjectId != query.ProjectId)
            return null;

        var presences = await presence.ListAsync(cancellationToken);
        var projectSettings = await settings.GetAsync(query.ProjectId, cancellationToken);
        return await DeliveryViews.BuildAsync(run, jobs, workItems, milestones, rollbacks, approvals, presences, projectSettings, DateTimeOffset.UtcNow, currentUser.ExternalId, waits, users, cancellationToken);
    }
}
