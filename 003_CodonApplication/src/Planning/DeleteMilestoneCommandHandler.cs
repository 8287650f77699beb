/*
 * Deletes a milestone after an access check, first clearing every reference to it within its
 * project. Work items assigned to it lose their milestone, and the other milestones drop it from
 * their blockers. If an active run targets the milestone, its unfinished jobs and the run itself
 * are cancelled, and one save then commits all of these changes. Only after that save, and only
 * when such a run existed, are the run's credentials released, the cancelled jobs' pending
 * approvals expired and realtime notifications published.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Delivery;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class DeleteMilestoneCommandHandler(
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IJobApprovalRepository approvals,
    IProjectAccessPolicy access,
    RunCredentials credentials,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<DeleteMilestoneCommand, Unit>
{
    public async Task<Unit> HandleAsync(DeleteMilestoneCommand command, CancellationToken cancellationToken)
    {
        var milestone = await milestones.GetAsync(command.MilestoneId, cancellationToken)
            ?? throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' was not found.");
        // The milestone is loaded before the access check, so an unknown id fails with not-found
        // before access is ever evaluated.
        await access.EnsureCanAccessAsync(milestone.ProjectId, cancellationToken);
        // A dependent milestone cannot point at a row that no longer exists.
        foreach (var item in await workItems.ListByProjectAsync(milestone.ProjectId, cancellationToken))
        {
            if (item.MilestoneId == milestone.Id)
            {
                // No save happens per item here: the single SaveChangesAsync below commits these
                // changes together with the deletion.
                item.AssignToMilestone(null);
            }
        }
        foreach (var other in await milestones.ListByProjectAsync(milestone.ProjectId, cancellationToken))
        {
            // The deleted milestone is skipped. RemoveBlocker is called on every other milestone,
            // whether or not it actually lists this id.
            if (other.Id != milestone.Id)
            {
                other.RemoveBlocker(milestone.Id);
            }
        }
        var run = await runs.GetActiveByMilestoneAsync(milestone.Id, cancellationToken);
        // Only jobs cancelled by this call are tracked, so approvals are later expired for these
        // jobs alone and not for jobs that had already finished.
        var cancelledJobs = new List<Job>();
        if (run is not null)
        {
            foreach (var job in await jobs.ListByRunAsync(run.Id, cancellationToken))
            {
                if (!job.IsFinished)
                {
                    job.Cancel();
                    cancelledJobs.Add(job);
                }
            }
            run.Cancel();
        }
        // Soft delete: the row keeps its id so nothing can quietly retarget at
        // a different milestone.
        milestone.MarkDeleted();
        milestones.Remove(milestone);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        if (run is not null)
        {
            // Freed only after the cancelled row is durable, so the next
            // milestone never starts while the active pointer still names this
            // one.
            await credentials.ReleaseAsync(run, cancellationToken);
            // ExpirePendingByJobAsync returns the approvals it expired. That returned list decides
            // whether approval notifications are sent at all.
            var expiredApprovals = new List<JobApproval>();
            foreach (var job in cancelledJobs)
            {
                expiredApprovals.AddRange(
                    await approvals.ExpirePendingByJobAsync(job.Id, cancellationToken));
            }
            await notifier.PublishProjectOverviewChangedAsync(milestone.ProjectId, cancellationToken);
            if (expiredApprovals.Count > 0)
            {
                await notifier.PublishAsync(
                    milestone.ProjectId, "approvalChanged", cancellationToken);
                // Distinct sends one resolve call per job. For example, expired approvals for jobs
                // A, A and B give two calls.
                foreach (var jobId in expiredApprovals.Select(approval => approval.JobId).Distinct())
                {
                    await notifier.ResolveApprovalNotificationAsync(
                        milestone.ProjectId, jobId, cancellationToken);
                }
            }
        }
        return Unit.Value;
    }
}
