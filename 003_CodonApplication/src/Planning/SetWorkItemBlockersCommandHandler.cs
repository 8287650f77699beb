/*
 * Replaces the set of work items that block a given item. The handler loads the item and checks
 * project access. It then loads every item in the same project and rejects the request if any
 * requested id is outside that project. The remaining ids are deduplicated, the item's own id is
 * dropped, and the result is saved.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record SetWorkItemBlockersCommand(
    WorkItemId WorkItemId,
    IReadOnlyList<WorkItemId> BlockedBy) : ICommand<Unit>;

public sealed class SetWorkItemBlockersCommandHandler : ICommandHandler<SetWorkItemBlockersCommand, Unit>
{
    private IWorkItemRepository workItems;
    private IProjectAccessPolicy access;
    private IUnitOfWork unitOfWork;

    public SetWorkItemBlockersCommandHandler(
        IWorkItemRepository workItems, IProjectAccessPolicy access, IUnitOfWork unitOfWork)
    {
        this.workItems = workItems;
        this.access = access;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(SetWorkItemBlockersCommand command, CancellationToken cancellationToken)
    {
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);

        // The whole project is loaded once and reused both for the unknown-id check and for
        // ValidateBlockers.
        var projectItems = await workItems.ListByProjectAsync(item.ProjectId, cancellationToken);
        var known = projectItems.Select(other => other.Id).ToHashSet();
        // For example, BlockedBy [A, A, self, X] with X outside the project becomes [A, self, X]
        // after Distinct. Self is then excluded, which leaves [X], so the request is rejected and
        // X is named in the message.
        var unknown = command.BlockedBy
            .Distinct()
            .Where(id => id != item.Id && !known.Contains(id))
            .ToList();
        if (unknown.Count > 0)
            throw new NotFoundException("These work item ids are not in this project: " + string.Join(", ", unknown.Select(id => id.Value)) + ".");

        // ValidateBlockers removes duplicates and the item's own id, so [A, A, self] is stored as
        // [A], and an empty request passes an empty list.
        item.SetBlockers(WorkItemPlanning.ValidateBlockers(projectItems, item.Id, command.BlockedBy));
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
