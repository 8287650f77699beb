/*
 * Deletes a work item after checking the caller may access its project, first unlinking it from
 * the other items and milestones of that project, then marking it deleted, removing it and saving.
 * Each item in the project other than this one drops it as a blocker and loses it as a parent
 * where it was one. Any milestone that pointed to it as its epic has that link cleared. All of
 * these edits are followed by a single SaveChangesAsync call.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;

namespace Codon.Application.Planning;

public sealed class DeleteWorkItemCommandHandler : ICommandHandler<DeleteWorkItemCommand, Unit>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IMilestoneRepository _milestones;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public DeleteWorkItemCommandHandler(
        IWorkItemRepository workItems,
        IMilestoneRepository milestones,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork
    )
    {
        _workItems = workItems;
        _milestones = milestones;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(DeleteWorkItemCommand command, CancellationToken cancellationToken)
    {
        // A missing item raises NotFoundException before any access check or edit happens.
        var item = await _workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");

        // The project to check comes from the loaded item, which is why the item must be fetched
        // before access is checked.
        await _access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);

        // The deleted item itself is excluded, and RemoveBlocker is called on every other item
        // whether or not it lists this one as a blocker.
        var others = (await _workItems.ListByProjectAsync(item.ProjectId, cancellationToken))
            .Where(other => other.Id != item.Id);
        foreach (var other in others)
        {
            other.RemoveBlocker(item.Id);
            // Only direct children are made parentless; their own children keep pointing at them.
            if (other.ParentId == item.Id)
            {
                other.SetParent(null);
            }
        }

        // Only milestones whose EpicId equals this item are changed; the rest of the project's
        // milestones are left as they are.
        var linkedMilestones = (await _milestones.ListByProjectAsync(item.ProjectId, cancellationToken))
            .Where(milestone => milestone.EpicId == item.Id);
        foreach (var milestone in linkedMilestones)
        {
            milestone.SetEpic(null);
        }

        // The deleted mark is set before Remove, and the one save below follows every edit made
        // above.
        item.MarkDeleted();
        _workItems.Remove(item);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
