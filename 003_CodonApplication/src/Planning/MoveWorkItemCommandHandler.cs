/*
 * Moves a work item to a target status and position. The handler loads the item, failing with
 * not-found if it is missing, checks access on its project, then lets MoveTo apply the change
 * before a single save.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

/// <summary>
/// Position is passed to MoveTo exactly as given; this handler does no range check on it.
/// </summary>
public sealed record MoveWorkItemCommand(
    WorkItemId WorkItemId,
    WorkItemStatus Status,
    int Position) : ICommand<Unit>;

public sealed class MoveWorkItemCommandHandler(
    IWorkItemRepository workItems,
    IProjectAccessPolicy access,
    IUnitOfWork unitOfWork) : ICommandHandler<MoveWorkItemCommand, Unit>
{
    public async Task<Unit> HandleAsync(MoveWorkItemCommand command, CancellationToken cancellationToken)
    {
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);
        item.MoveTo(command.Status, command.Position);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
