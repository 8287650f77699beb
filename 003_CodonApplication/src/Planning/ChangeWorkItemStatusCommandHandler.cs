/*
 * Changes a work item's status: it loads the item, checks access to its project, applies the
 * status through the domain method and then commits.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;

namespace Codon.Application.Planning;

public sealed class ChangeWorkItemStatusCommandHandler : ICommandHandler<ChangeWorkItemStatusCommand, Unit>
{
    private IWorkItemRepository workItems;
    private IProjectAccessPolicy access;
    private IUnitOfWork unitOfWork;

    public ChangeWorkItemStatusCommandHandler(
        IWorkItemRepository workItems, IProjectAccessPolicy access, IUnitOfWork unitOfWork)
    {
        this.workItems = workItems;
        this.access = access;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(ChangeWorkItemStatusCommand command, CancellationToken cancellationToken)
    {
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);
        // Any status rules are the domain method's to enforce, and if it throws, SaveChangesAsync
        // is never reached.
        item.ChangeStatus(command.Status);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
