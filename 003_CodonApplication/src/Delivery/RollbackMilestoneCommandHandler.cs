/*
 * Turns a human rollback request for a run into saved state, then announces it. After finding the
 * run and checking project access, it requires a non-blank reason of at most 1000 characters. It
 * marks the run as rolling back, adds a rollback record with the current user, the reason and the
 * run's merged commit sha, and makes sure a milestone-revert job exists. It also returns the
 * milestone's done issues to open and reopens the milestone. One save commits all of these
 * changes, and only then are the transcript event, the realtime notifications and the outcome
 * notification sent.
 */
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

/// <summary>
/// Records a human request to roll back a merged milestone. A revert job is queued,
/// the milestone is reopened and its finished issues go back to the to-do list.
/// </summary>
public sealed partial class RollbackMilestoneCommandHandler : ICommandHandler<RollbackMilestoneCommand, Unit>
{
    private readonly IDevelopmentRunRepository _runs;
    private readonly IJobRepository _jobs;
    private readonly IWorkItemRepository _workItems;
    private readonly IMilestoneRepository _milestones;
    private readonly IRunRollbackRepository _rollbacks;
    private readonly IProjectAccessPolicy _access;
    private readonly ICurrentUser _currentUser;
    private readonly IJobEventLog _events;
    private readonly IRealtimeNotifier _notifier;
    private readonly AppNotificationComposer _composer;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ILogger<RollbackMilestoneCommandHandler> _logger;

    public RollbackMilestoneCommandHandler(
        IDevelopmentRunRepository runs,
        IJobRepository jobs,
        IWorkItemRepository workItems,
        IMilestoneRepository milestones,
        IRunRollbackRepository rollbacks,
        IProjectAccessPolicy access,
        ICurrentUser currentUser,
        IJobEventLog events,
        IRealtimeNotifier notifier,
        AppNotificationComposer composer,
        IUnitOfWork unitOfWork,
        ILogger<RollbackMilestoneCommandHandler> logger)
    {
        _runs = runs;
        _jobs = jobs;
        _workItems = workItems;
        _milestones = milestones;
        _rollbacks = rollbacks;
        _access = access;
        _currentUser = currentUser;
        _events = events;
        _notifier = notifier;
        _composer = composer;
        _unitOfWork = unitOfWork;
        _logger = logger;
    }

    public async Task<Unit> HandleAsync(RollbackMilestoneCommand command, CancellationToken cancellationToken)
    {
        var run = await _runs.GetAsync(command.RunId, cancellationToken)
            ?? throw new NotFoundException($"Development run '{command.RunId.Value}' was not found.");
        await _access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);
        if (string.IsNullOrWhiteSpace(command.Reason))
        {
            throw new DomainException("Rolling back a merged milestone needs a human reason.");
        }
        // The limit is inclusive: a 1000-character reason passes and a 1001-character one is
        // rejected. Length counts UTF-16 code units.
        if (command.Reason.Length > 1000)
        {
            throw new DomainException("The rollback reason is limited to 1000 characters.");
        }

        // BeginRollback runs before the record is built, so if it throws, nothing has been added
        // to the unit of work.
        run.BeginRollback();
        var rollback = RunRollbackRecord.Create(
            run.Id,
            run.ProjectId,
            _currentUser.ExternalId,
            command.Reason,
            run.MergedCommitSha);
        _rollbacks.Add(rollback);
        var jobs = await _jobs.ListByRunAsync(run.Id, cancellationToken);
        // An existing revert job is reused, so asking for a rollback on the same run again adds
        // another rollback record but no second revert job.
        var revert = jobs.FirstOrDefault(job => job.Kind == JobKind.MilestoneRevert);
        if (revert is null)
        {
            // The third argument is the count of the run's existing jobs; for example, with four
            // jobs already listed it receives 4.
            revert = Job.CreateMilestoneRevert(run.ProjectId, run.Id, jobs.Count);
            _jobs.Add(revert);
        }

        // All of the project's items are loaded and then filtered here. Only done items in this
        // milestone are reopened, and the milestone's own item is skipped.
        foreach (var item in await _workItems.ListByProjectAsync(run.ProjectId, cancellationToken))
        {
            if (item.MilestoneId == run.MilestoneId && item.Type != WorkItemType.Milestone && item.Status == WorkItemStatus.Done)
            {
                item.ChangeStatus(WorkItemStatus.Open);
            }
        }

        // If the milestone is not found, the reopen is skipped and the rollback still goes ahead.
        var milestone = await _milestones.GetAsync(run.MilestoneId, cancellationToken);
        milestone?.Reopen();
        // This single save persists the run, the rollback record, the revert job (when new), the
        // item statuses and the milestone together.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // The event is appended after the save, so the state is already committed. A failure here
        // is only logged, while a cancellation still propagates.
        try
        {
            await _events.AppendAsync(
                revert.Id, "status", "Rollback requested", command.Reason, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            LogRollbackEventFailed(ex, revert.Id.Value);
        }
        // Notifications go out only after the save, so listeners that reload see the reopened
        // milestone and the revert job.
        await _notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        await _notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        await _composer.RunOutcomeAsync(
            run,
            "milestone-rollback-requested",
            detail: null,
            action: null,
            message: null,
            cancellationToken);
        return Unit.Value;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Could not append the rollback event for job {JobId}.")]
    private partial void LogRollbackEventFailed(Exception exception, Guid jobId);
}
