/*
 * Creates a milestone in a project and returns its id. HandleAsync checks project access,
 * validates the optional epic, filters the requested blockers against the project's milestones,
 * then builds the milestone, adds it and commits through the unit of work.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class CreateMilestoneCommandHandler
    : ICommandHandler<CreateMilestoneCommand, Guid>
{
    private readonly IMilestoneRepository _milestones;
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public CreateMilestoneCommandHandler(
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

    public async Task<Guid> HandleAsync(CreateMilestoneCommand command, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);
        // A null EpicId skips the check; otherwise the epic must exist, belong to this project and
        // be of type Epic, or NotFoundException is thrown.
        await MilestonePlanning.ValidateEpicAsync(_workItems, command.ProjectId, command.EpicId, cancellationToken);

        // A new milestone has no id yet, so it cannot form a cycle of its own.
        var existing = await _milestones.ListByProjectAsync(command.ProjectId, cancellationToken);
        // Duplicates and ids not among this project's milestones are dropped, so BlockedBy [A, A,
        // X] with X unknown yields [A].
        var blockers = MilestonePlanning.ValidateBlockers(existing, null, command.BlockedBy);

        var milestone = Milestone.Create(
            command.ProjectId,
            command.Title,
            command.Description,
            MilestonePlanning.Dates(command.Start, command.End),
            command.EpicId,
            blockers);

        _milestones.Add(milestone);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return milestone.Id.Value;
    }
}
