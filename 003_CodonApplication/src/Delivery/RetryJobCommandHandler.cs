using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Retries a failed job of a run that has not finished yet. See
/// <see cref="Job.Retry"/> for the job-level semantics.
/// </summary>
public sealed class RetryJobCommandHandler(
    IJobRepository jobs,
    IDevelopmentRunRepository runs,
    IJobApprovalRepository approvals,
    IProjectAccessPolicy access,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<RetryJobCommand, Unit>
{
    public async Task<Unit> HandleAsync(RetryJobCommand command, CancellationToken cancellationToken)
    {
        var job = await jobs.GetAsync(command.JobId, cancellationToken)
            ?? throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        await access.EnsureCanAccessAsync(job.ProjectId, cancellationToken);
        var run = await runs.GetAsync(job.RunId, cancellationToken);
        // A missing run is refused the same way as a finished one. Either way the job is left
        // unchanged.
        if (run is null || run.IsFinished)
        {
            throw new DomainException("The job's run has ended; its jobs cannot be retried.");
        }

        job.Retry();
        // Retrying always starts a fresh attempt, so any still-pending approval of the job loses its meaning.
        var expired = await approvals.ExpirePendingByJobAsync(job.Id, cancellationToken);
        // A single save covers both the job reset and the expired approvals, so neither is stored
        // without the other.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        // Live updates go out only after the save, so clients that refetch on them see the retried
        // job.
        await notifier.PublishAsync(job.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(job.ProjectId, cancellationToken);
        if (expired.Count > 0)
        {
            await notifier.PublishAsync(job.ProjectId, "approvalChanged", cancellationToken);
            // Only the resurrected job's notification — a bulk resolve would clear still-legitimately-pending approvals that merely await their own terminating run.
            await notifier.ResolveApprovalNotificationAsync(job.ProjectId, job.Id, cancellationToken);
        }
        return Unit.Value;
    }
}
