/*
 * Returns a project's work items as list entries after an access check, optionally narrowed to one
 * milestone or to items without a milestone. It reads the project's work items and milestones
 * through two repositories. It then builds id-to-title lookups so each entry can carry its
 * milestone and parent titles next to their ids.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class ListWorkItemsQueryHandler : IQueryHandler<ListWorkItemsQuery, IReadOnlyList<WorkItemListItem>>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IMilestoneRepository _milestones;
    private readonly IProjectAccessPolicy _access;

    public ListWorkItemsQueryHandler(
        IWorkItemRepository workItems,
        IMilestoneRepository milestones,
        IProjectAccessPolicy access)
    {
        _workItems = workItems;
        _milestones = milestones;
        _access = access;
    }

    public async Task<IReadOnlyList<WorkItemListItem>> HandleAsync(
        ListWorkItemsQuery query,
        CancellationToken cancellationToken)
    {
        // Awaited before any repository read.
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var items = await _workItems.ListByProjectAsync(query.ProjectId, cancellationToken);

        // A supplied MilestoneId takes precedence over UnassignedOnly, and with neither set every
        // item passes. The filter is deferred until the final Select enumerates it.
        var visible = query.MilestoneId is { } milestone
            ? items.Where(item => item.MilestoneId == milestone)
            : query.UnassignedOnly
                ? items.Where(item => item.MilestoneId is null)
                : items;

        var milestones = await _milestones.ListByProjectAsync(query.ProjectId, cancellationToken);
        var milestoneTitles = milestones.ToDictionary(m => m.Id, m => m.Title);
        // Built from all items, not only the visible ones, so a filtered item's parent title still
        // resolves. ToDictionary throws if two items share an id.
        var itemTitles = items.ToDictionary(item => item.Id, item => item.Title);

        // Each title stays null when its id is null or is not found among this project's
        // milestones or items.
        return visible.Select(item => new WorkItemListItem(
            item.Id.Value, item.Title, item.Description,
            item.Type.ToString(), item.Priority.ToString(), item.Status.ToString(),
            item.Estimate, item.DueDate,
            item.Labels.Select(label => new LabelView(label.Name, label.Color)).ToList(),
            item.BlockedBy.Select(id => id.Value).ToList(),
            item.MilestoneId?.Value,
            item.MilestoneId is { } mid && milestoneTitles.TryGetValue(mid, out var milestoneTitle)
                ? milestoneTitle
                : null,
            item.ParentId?.Value,
            item.ParentId is { } pid && itemTitles.TryGetValue(pid, out var parentTitle) ? parentTitle : null,
            item.Version)).ToList();
    }
}
