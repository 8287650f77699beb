/*
 * Closes or reopens a milestone. Both handlers pass ApplyAsync a different action, so loading, the
 * access check, saving and the realtime notice run the same way for each.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

/// <summary>Close and reopen a milestone.</summary>
public sealed class MilestoneStateCommandHandler :
    ICommandHandler<CloseMilestoneCommand, Unit>,
    ICommandHandler<ReopenMilestoneCommand, Unit>
{
    private readonly IMilestoneRepository _milestones;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IRealtimeNotifier _notifier;

    public MilestoneStateCommandHandler(
        IMilestoneRepository milestones,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork,
        IRealtimeNotifier notifier)
    {
        _milestones = milestones;
        _access = access;
        _unitOfWork = unitOfWork;
        _notifier = notifier;
    }

    public Task<Unit> HandleAsync(CloseMilestoneCommand command, CancellationToken cancellationToken) =>
        ApplyAsync(command.MilestoneId, milestone => milestone.Close(), cancellationToken);

    public Task<Unit> HandleAsync(ReopenMilestoneCommand command, CancellationToken cancellationToken) =>
        ApplyAsync(command.MilestoneId, milestone => milestone.Reopen(), cancellationToken);

    private async Task<Unit> ApplyAsync(
        MilestoneId id,
        Action<Milestone> apply,
        CancellationToken cancellationToken)
    {
        // The command carries only the milestone id, so the milestone is loaded first to learn
        // which project to check access for; a missing id throws NotFoundException before any
        // access check.
        var milestone = await _milestones.GetAsync(id, cancellationToken)
            ?? throw new NotFoundException($"Milestone '{id.Value}' was not found.");

        await _access.EnsureCanAccessAsync(milestone.ProjectId, cancellationToken);
        // Close or Reopen changes the loaded milestone in memory; the save that follows persists
        // it.
        apply(milestone);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Runs only after SaveChangesAsync returns, so a failed save publishes no notice.
        await _notifier.PublishProjectOverviewChangedAsync(milestone.ProjectId, cancellationToken);
        return Unit.Value;
    }
}
