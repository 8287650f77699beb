/*
 * Creates a work item in a project from a caller-supplied type, priority and status, with the
 * status defaulting to Open. The handler checks project access first and builds the item through
 * WorkItem.Create. It then registers the item with the repository, commits through the unit of
 * work and returns the new item's Guid.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record CreateWorkItemCommand(
    ProjectId ProjectId,
    string Title,
    string Description,
    WorkItemType Type,
    Priority Priority,
    WorkItemStatus Status = WorkItemStatus.Open) : ICommand<Guid>;

public sealed class CreateWorkItemCommandHandler : ICommandHandler<CreateWorkItemCommand, Guid>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;
    private readonly IUnitOfWork _unitOfWork;

    public CreateWorkItemCommandHandler(
        IWorkItemRepository workItems,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork)
    {
        _workItems = workItems;
        _access = access;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> HandleAsync(CreateWorkItemCommand command, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);

        var item = WorkItem.Create(
            command.ProjectId,
            command.Title,
            command.Description,
            command.Type,
            command.Priority,
            command.Status);

        // The item is added before SaveChangesAsync so that the save includes it.
        _workItems.Add(item);
        await _unitOfWork.SaveChangesAsync(cancellationToken);

        // Returns the raw Guid behind the item's Id, read after saving.
        return item.Id.Value;
    }
}
