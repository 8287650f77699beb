using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>
/// Records an operator's answer to a job's approval request. The first decision wins; the worker
/// is woken over its control channel when it is connected, and its poll picks the answer up
/// otherwise.
/// </summary>
public sealed class DecideJobApprovalCommandHandler(
    IJobRepository jobs,
    IJobApprovalRepository approvals,
    IWorkerApprovalReplySignaller replies,
    IProjectAccessPolicy access,
    IRealtimeNotifier notifier,
    ICurrentUser currentUser) : ICommandHandler<DecideJobApprovalCommand, JobApprovalView>
{
    public async Task<JobApprovalView> HandleAsync(DecideJobApprovalCommand command, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);

        // A job or request of another project answers as not found, like a missing one.
        var job = await jobs.GetAsync(command.JobId, cancellationToken);
        if (job is null || job.ProjectId != command.ProjectId)
            throw new NotFoundException($"Job '{command.JobId.Value}' was not found.");
        var approval = await approvals.GetByRequestAsync(job.Id, command.RequestId, cancellationToken)
            ?? throw new NotFoundException($"Approval '{command.RequestId}' was not found.");

        // The conditional write settles a race between two operators in storage; the loaded row
        // then takes the same decision so the view shows it.
        var decidedBy = currentUser.ExternalId;
        if (!approval.IsPending || !await approvals.TryDecideAsync(approval.Id, command.Approved, decidedBy, cancellationToken))
            throw new DomainException("The approval was already decided.");
        approval.Decide(command.Approved, decidedBy);

        if (job.AssignedWorkerId is { } workerId)
            await replies.SendApprovalReplyAsync(workerId, approval.RequestId, command.Approved, decidedBy, cancellationToken);

        await notifier.PublishAsync(job.ProjectId, "approvalChanged", cancellationToken);
        await notifier.ResolveApprovalNotificationAsync(job.ProjectId, job.Id, cancellationToken);
        return DeliveryViews.ToView(approval);
    }
}
