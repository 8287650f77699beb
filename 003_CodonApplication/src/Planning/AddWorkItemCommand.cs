/*
 * Adds a work item to a project in a given status, with its type and priority set to Unknown. The
 * handler checks project access, then counts the project's existing items in that status. It
 * creates the item, passes that count to MoveTo, then registers and saves the item and returns its
 * Guid.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record AddWorkItemCommand(
    ProjectId ProjectId,
    WorkItemStatus Status,
    string Title,
    string Description) : ICommand<Guid>;

public sealed class AddWorkItemCommandHandler : ICommandHandler<AddWorkItemCommand, Guid>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public AddWorkItemCommandHandler(
        IWorkItemRepository workItems,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork)
    {
        _workItems = workItems;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> HandleAsync(AddWorkItemCommand command, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);

        // The count is taken before Add, so the new item is not counted; with three items already
        // in the status, MoveTo receives 3.
        var existing = await _workItems.ListByProjectAsync(command.ProjectId, cancellationToken);
        var stageCount = existing.Count(item => item.Status == command.Status);

        var item = WorkItem.Create(
            command.ProjectId,
            command.Title,
            command.Description,
            WorkItemType.Unknown,
            Priority.Unknown,
            command.Status);

        item.MoveTo(command.Status, stageCount);

        _workItems.Add(item);
        // The item registered above is written by this save.
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        return item.Id.Value;
    }
}
