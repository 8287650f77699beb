/*
 * Rewrites a milestone's title, description, dates, epic and blockers. The handler loads the
 * milestone to find its project, checks access, validates the epic and blockers against that
 * project, then applies them through Update and commits.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed class UpdateMilestoneCommandHandler : ICommandHandler<UpdateMilestoneCommand, Unit>
{
    private readonly IMilestoneRepository _milestones;
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public UpdateMilestoneCommandHandler(
        IMilestoneRepository milestones,
        IWorkItemRepository workItems,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork)
    {
        _milestones = milestones;
        _workItems = workItems;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(UpdateMilestoneCommand command, CancellationToken cancellationToken)
    {
        var milestone = await _milestones.GetAsync(command.MilestoneId, cancellationToken)
            ?? throw new Codon.Application.Abstractions.NotFoundException(
                $"Milestone '{command.MilestoneId.Value}' was not found.");

        await _access.EnsureCanAccessAsync(milestone.ProjectId, cancellationToken);
        await MilestonePlanning.ValidateEpicAsync(_workItems, milestone.ProjectId, command.EpicId, cancellationToken);

        var existing = await _milestones.ListByProjectAsync(milestone.ProjectId, cancellationToken);
        // Passing the milestone's own id drops it from the list and enables the cycle check: if B
        // is blocked by A and A is now given blocker B, the walk from B reaches A and
        // DomainException is thrown.
        var blockers = MilestonePlanning.ValidateBlockers(existing, milestone.Id, command.BlockedBy);

        // Dates turns a lone start or end into a one-day range and two nulls into null.
        milestone.Update(
            command.Title,
            command.Description,
            MilestonePlanning.Dates(command.Start, command.End),
            command.EpicId,
            blockers);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
