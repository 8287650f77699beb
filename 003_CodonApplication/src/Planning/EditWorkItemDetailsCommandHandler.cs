/*
 * Applies a partial edit to a work item's details, with an optional optimistic-concurrency check.
 * The item is loaded, access is checked, and the expected version is compared before any change.
 * WorkItemPlanning.SaveAsync then commits and maps a store conflict to a version conflict.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class EditWorkItemDetailsCommandHandler : ICommandHandler<EditWorkItemDetailsCommand, Unit>
{
    private IWorkItemRepository workItems;
    private IProjectAccessPolicy access;
    private IUnitOfWork unitOfWork;

    public EditWorkItemDetailsCommandHandler(
        IWorkItemRepository workItems, IProjectAccessPolicy access, IUnitOfWork unitOfWork)
    {
        this.workItems = workItems;
        this.access = access;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(EditWorkItemDetailsCommand command, CancellationToken cancellationToken)
    {
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
            ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);
        // A null ExpectedVersion skips this check. For example, an expected value of 3 against a
        // current version of 4 throws before the edit is made.
        WorkItemPlanning.EnsureVersionMatches(item, command.ExpectedVersion);

        // Each null field keeps its current value, so a command can change only some fields.
        // Because null means "keep", this command cannot clear a field to null.
        item.EditDetails(
            command.Title ?? item.Title,
            command.Description ?? item.Description,
            command.Type ?? item.Type,
            command.Priority ?? item.Priority,
            command.Estimate ?? item.Estimate,
            command.DueDate ?? item.DueDate,
            command.Labels ?? item.Labels);
        // The same expected version is passed again so that a conflict detected during the save is
        // reported as a version conflict.
        await WorkItemPlanning.SaveAsync(unitOfWork, item, command.ExpectedVersion, cancellationToken);
        return Unit.Value;
    }
}
