using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;
using Microsoft.Extensions.Logging;

namespace Codon.Application.Delivery;

/// <summary>Cancels a run and any jobs that were running or queued.</summary>
public sealed partial class CancelDevelopmentRunCommandHandler : ICommandHandler<CancelDevelopmentRunCommand, Unit>
{
    private readonly IDevelopmentRunRepository _runs;
    private readonly IJobRepository _jobs;
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly AppNotificationComposer _composer;
    private readonly RunCredentials _credentials;
    private readonly IWorkerJobSignaller _signaller;
    private readonly IJobApprovalRepository _approvals;
    private readonly IJobEventLog _events;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<CancelDevelopmentRunCommandHandler> _logger;

    public CancelDevelopmentRunCommandHandler(
        IDevelopmentRunRepository runs,
        IJobRepository jobs,
        IWorkItemRepository workItems,
        IProjectAccessPolicy access,
        IRealtimeNotifier notifier,
        AppNotificationComposer composer,
        RunCredentials credentials,
        IWorkerJobSignaller signaller,
        IJobApprovalRepository approvals,
        IJobEventLog events,
        IUnitOfWork unitOfWork,
        ILogger<CancelDevelopmentRunCommandHandler> logger)
    {
        _runs = runs;
        _jobs = jobs;
        _workItems = workItems;
        _access = access;
        _notifier = notifier;
        _composer = composer;
        _credentials = credentials;
        _signaller = signaller;
        _approvals = approvals;
        _events = events;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<Unit> HandleAsync(CancelDevelopmentRunCommand command, CancellationToken cancellationToken)
    {
        var run = await _runs.GetAsync(command.RunId, cancellationToken)
                  ?? throw new NotFoundException($"Development run '{command.RunId.Value}' was not found.");
        await _access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);
        // A finished run is rejected before any job, work item or credential is touched.
        if (run.IsFinished)
        {
            throw new DomainException("This run has already finished; there is nothing to cancel.");
        }

        // Cancel every unfinished job and its work item; remember which ones had a
        // worker holding a slot so their containers can be stopped.
        var cancelled = new List<(Job Job, bool HoldingWorkerSlot)>();
        foreach (var job in await _jobs.ListByRunAsync(run.Id, cancellationToken))
        {
            // Jobs that already finished keep their status and are not signalled, evented or
            // counted.
            if (job.IsFinished)
            {
                continue;
            }

            // Any job assigned to a worker is stopped on that worker.
            var holdingWorkerSlot = job.AssignedWorkerId is not null;
            job.Cancel();
            if (job.WorkItemId is { } id && await _workItems.GetAsync(id, cancellationToken) is { } item)
            {
                // The work item returns to the to-do list so it can be picked up by a later run.
                item.ChangeStatus(WorkItemStatus.Open);
            }

            cancelled.Add((job, holdingWorkerSlot));
        }

        run.Cancel();
        // The cancellation is saved before credentials are released and workers are signalled. If
        // a later step throws, the run stays recorded as cancelled.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _credentials.ReleaseAsync(run, cancellationToken);

        var expiredApprovals = new List<JobApproval>();
        foreach (var (job, holdingWorkerSlot) in cancelled)
        {
            // The job is stopped on its worker before the cancellation event is appended.
            if (holdingWorkerSlot && job.AssignedWorkerId is { } workerId)
            {
                await _signaller.StopJobAsync(job.Id, workerId, cancellationToken);
            }

            try
            {
                await _events.AppendAsync(job.Id, "status", "Cancelled", "The run was cancelled.", cancellationToken);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Appending a transcript entry is not worth leaving the run half-
                // cancelled; what matters is that the state and notifications are consistent.
                LogCancelEventFailed(ex, job.Id.Value);
            }

            // An approval a person was asked for does not survive its run. The job is
            // already cancelled, so the executor could never accept the answer; the gate
            // would sit pending forever and strand whatever was waiting on it.
            expiredApprovals.AddRange(
                await _approvals.ExpirePendingByJobAsync(job.Id, cancellationToken));
        }

        await _notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        // approvalChanged is published only when at least one pending approval actually expired.
        if (expiredApprovals.Count > 0)
        {
            await _notifier.PublishAsync(run.ProjectId, "approvalChanged", cancellationToken);
            // Several approvals can expire for the same job; each job's notification is resolved
            // once.
            foreach (var jobId in expiredApprovals.Select(approval => approval.JobId).Distinct())
            {
                await _notifier.ResolveApprovalNotificationAsync(
                    run.ProjectId, jobId, cancellationToken);
            }
        }

        await _notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        await _composer.RunOutcomeAsync(
            run,
            "run-cancelled",
            detail: null,
            action: null,
            message: null,
            cancellationToken);
        return Unit.Value;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not append the cancellation event for job {JobId}.")]
    private partial void LogCancelEventFailed(Exception exception, Guid jobId);
}
