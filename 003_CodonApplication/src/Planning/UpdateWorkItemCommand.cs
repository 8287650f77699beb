/*
 * Replaces every editable field of a work item in one command. The handler loads the item, checks
 * access and the expected version, then validates blockers, the optional parent and the optional
 * milestone against the item's project. Only after every check passes does it apply the changes
 * and save with the expected version.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record UpdateWorkItemCommand(WorkItemId WorkItemId, string Title, string Description, WorkItemType Type,
    Priority Priority, WorkItemStatus Status, int? Estimate, DateOnly? DueDate, IReadOnlyList<Label> Labels,
    IReadOnlyList<WorkItemId> BlockedBy, MilestoneId? MilestoneId, WorkItemId? ParentId,
    int? ExpectedVersion = null) : ICommand<Unit>;

public sealed class UpdateWorkItemCommandHandler(IWorkItemRepository workItems, IMilestoneRepository milestones,
        IProjectAccessPolicy access, IUnitOfWork unitOfWork) : ICommandHandler<UpdateWorkItemCommand, Unit>
{
    public async Task<Unit> HandleAsync(UpdateWorkItemCommand command, CancellationToken cancellationToken)
    {
        // A missing item is reported before the access check, because the project id comes from
        // the loaded item.
        var item = await workItems.GetAsync(command.WorkItemId, cancellationToken)
                   ?? throw new NotFoundException($"Work item '{command.WorkItemId.Value}' was not found.");
        await access.EnsureCanAccessAsync(item.ProjectId, cancellationToken);
        // Runs before any lookup or change, so a stale ExpectedVersion fails early.
        WorkItemPlanning.EnsureVersionMatches(item, command.ExpectedVersion);

        // This one listing of the project's items is used by both the blocker check and the parent
        // check.
        var projectItems = await workItems.ListByProjectAsync(item.ProjectId, cancellationToken);
        // Update later receives this validated list, not the raw command.BlockedBy.
        var validBlockers = WorkItemPlanning.ValidateBlockers(projectItems, item.Id, command.BlockedBy);
        if (command.ParentId is { } parentId)
        {
            WorkItemPlanning.EnsureParentValid(projectItems, item.Id, parentId);
        }

        if (command.MilestoneId is { } milestoneId)
        {
            var milestone = await milestones.GetAsync(milestoneId, cancellationToken);
            // A milestone in another project is reported the same way as a missing one.
            if (milestone is null || milestone.ProjectId != item.ProjectId)
            {
                throw new NotFoundException($"Milestone '{milestoneId.Value}' was not found in this project.");
            }
        }

        // Changes begin only here, after every check has passed.
        item.Update(command.Title, command.Description, command.Type, command.Priority, command.Status,
            command.Estimate, command.DueDate, command.Labels, validBlockers);
        item.AssignToMilestone(command.MilestoneId);
        item.SetParent(command.ParentId);
        await WorkItemPlanning.SaveAsync(unitOfWork, item, command.ExpectedVersion, cancellationToken);
        return Unit.Value;
    }
}
