/*
 * Assigns a work item to a milestone, or clears the assignment when the command's milestone id is
 * null. The handler loads the item, checks access to the item's project, and confirms that a given
 * milestone belongs to that same project. Only then does it call the item's domain method and
 * commit through the unit of work.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record AssignWorkItemToMilestoneCommand(
    WorkItemId WorkItemId,
    MilestoneId? MilestoneId) : ICommand<Unit>;

public sealed class AssignWorkItemToMilestoneCommandHandler : ICommandHandler<AssignWorkItemToMilestoneCommand, Unit>
{
    private IWorkItemRepository workItems;
    private IMilestoneRepository milestones;
    private IProjectAccessPolicy access;
    private IUnitOfWork unitOfWork;

    public AssignWorkItemToMilestoneCommandHandler(
        IWorkItemRepository workItems, IMilestoneRepository milestones,
        IProjectAccessPolicy access, IUnitOfWork unitOfWork)
    {
        this.workItems = workItems;
        this.milestones = milestones;
        this.access = access;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(
        AssignWorkItemToMilestoneCommand command, CancellationToken cancellationToken)
    {
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        // Access is checked against the project of the loaded item, so a missing work item throws
        // NotFoundException before any access check runs.
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);

        // A null milestone id skips this check and is passed straight to AssignToMilestone.
        if (command.MilestoneId is { } milestoneId)
        {
            var milestone = await milestones.GetAsync(milestoneId, cancellationToken);
            // A missing milestone and one from another project both throw the same
            // NotFoundException, so callers cannot tell the two cases apart.
            if (milestone is null || milestone.ProjectId != item.ProjectId)
                throw new NotFoundException($"Milestone '{milestoneId.Value}' was not found in this project.");
        }

        item.AssignToMilestone(command.MilestoneId);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
