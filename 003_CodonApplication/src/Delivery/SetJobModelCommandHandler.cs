/*
 * Sets or clears a job's model override and returns the refreshed JobView. A job from another
 * project is reported as not found, the same as a missing one. The change is saved before the
 * pending-approval lookup and the notifications. The view is built from the saved job, its title,
 * and whether an approval is pending.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Sets or clears the LLM model a job runs. An empty <c>Model</c> clears a previous
/// override.
/// </summary>
public sealed class SetJobModelCommandHandler(
    IJobRepository jobs,
    IWorkItemRepository workItems,
    IProjectAccessPolicy access,
    IJobApprovalRepository approvals,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<SetJobModelCommand, JobView>
{
    public async Task<JobView> HandleAsync(SetJobModelCommand command, CancellationToken cancellationToken)
    {
        var job = await jobs.GetAsync(command.JobId, cancellationToken)
            ?? throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        if (job.ProjectId != command.ProjectId)
        {
            throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        }
        await access.EnsureCanAccessAsync(job.ProjectId, cancellationToken);

        if (string.IsNullOrWhiteSpace(command.Model))
        {
            job.ClearLlmModelOverride();
        }
        else
        {
            // Surrounding whitespace is dropped, so "  my-model  " is stored as "my-model". Null,
            // empty or whitespace-only input took the clearing branch above.
            job.SetLlmModelOverride(command.Model.Trim());
        }

        await unitOfWork.SaveChangesAsync(cancellationToken);

        // The lookup receives a one-element list, and approvalPending is true only if the returned
        // ids contain this job's id.
        var pendingJobId = await approvals.FindPendingJobIdsAsync([job.Id], cancellationToken);
        await notifier.PublishAsync(job.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(job.ProjectId, cancellationToken);
        return DeliveryViews.ToView(
            job,
            await TitleAsync(job, workItems, cancellationToken),
            waiting: null,
            approvalPending: pendingJobId.Contains(job.Id));
    }

    /// <summary>
    /// A job tied to a work item takes that item's title, or "(unknown)" when GetAsync returns
    /// null. A job without a work item gets the generic title for its kind.
    /// </summary>
    private static async Task<string> TitleAsync(Job job, IWorkItemRepository workItems, CancellationToken cancellationToken) =>
        job.WorkItemId is { } workItemId
            ? (await workItems.GetAsync(workItemId, cancellationToken))?.Title ?? "(unknown)"
            : DeliveryViews.JobTitle(job.Kind);
}
