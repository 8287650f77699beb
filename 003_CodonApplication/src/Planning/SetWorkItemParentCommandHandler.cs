/*
 * Sets a work item's parent, or detaches it when ParentId is null. The item is loaded and access
 * to its project is checked before any parent rule runs; a supplied parent is validated against
 * the items of that same project, and then the change is saved.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;

namespace Codon.Application.Planning;

public sealed class SetWorkItemParentCommandHandler : ICommandHandler<SetWorkItemParentCommand, Unit>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public SetWorkItemParentCommandHandler(IWorkItemRepository workItems, IProjectAccessPolicy access, IUnitOfWork unitOfWork)
    {
        _workItems = workItems;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(SetWorkItemParentCommand command, CancellationToken cancellationToken)
    {
        // A missing item throws before the access check, since its project is unknown until it
        // loads.
        var item = await _workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");

        await _access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);

        // Clearing the parent skips both the project listing and validation.
        if (command.ParentId is { } parentId)
        {
            var items = await _workItems.ListByProjectAsync(item.ProjectId, cancellationToken);
            WorkItemPlanning.EnsureParentValid(items, item.Id, parentId);
        }

        item.SetParent(command.ParentId);

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
