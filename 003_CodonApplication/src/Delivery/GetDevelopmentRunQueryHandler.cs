/*
 * Looks up a development run by id and returns its view, or null when the id is unknown. The
 * project whose access is checked comes from the run itself, so the lookup has to come before the
 * check. From there it passes presences, settings, the current UTC time and the caller's external
 * id to DeliveryViews.BuildAsync, as the milestone-run handler does.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetDevelopmentRunQueryHandler(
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
    IUserDirectory users) : IQueryHandler<GetDevelopmentRunQuery, DevelopmentRunView?>
{
    public async Task<DevelopmentRunView?> HandleAsync(GetDevelopmentRunQuery query, CancellationToken cancellationToken)
    {
        var run = await runs.GetAsync(query.RunId, cancellationToken);
        // An unknown id returns null before any access check is made.
        if (run is null)
            return null;

        await access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);

        var presences = await presence.ListAsync(cancellationToken);
        var projectSettings = await settings.GetAsync(run.ProjectId, cancellationToken);
        return await DeliveryViews.BuildAsync(run, jobs, workItems, milestones, rollbacks, approvals, presences, projectSettings, DateTimeOffset.UtcNow, currentUser.ExternalId, waits, users, cancellationToken);
    }
}
