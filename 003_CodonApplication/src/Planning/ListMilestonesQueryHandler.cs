/*
 * Builds one summary per milestone of a project after an access check. Work items are loaded once
 * and reused both to count assigned and done items per milestone and to look up epic titles. When
 * a milestone's latest run was rolled back, a rollback view is built from that run's rollback
 * record and the user directory; every other milestone gets null in that slot.
 */
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Delivery;
using Codon.Contracts.Planning;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed class ListMilestonesQueryHandler(
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IDevelopmentRunRepository runs,
    IRunRollbackRepository rollbacks,
    IProjectAccessPolicy access,
    IUserDirectory users) : IQueryHandler<ListMilestonesQuery, IReadOnlyList<MilestoneSummary>>
{
    public async Task<IReadOnlyList<MilestoneSummary>> HandleAsync(
        ListMilestonesQuery query,
        CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var projectMilestones = await milestones.ListByProjectAsync(query.ProjectId, cancellationToken);
        var items = await workItems.ListByProjectAsync(query.ProjectId, cancellationToken);
        // Epic titles are keyed by work item id, and only Epic-type items are included, so an epic
        // id that points at another item type finds no title.
        var epicTitles = items
            .Where(item => item.Type == WorkItemType.Epic)
            .ToDictionary(item => item.Id, item => item.Title);
        var rollbackViews = new Dictionary<MilestoneId, Contracts.Delivery.RollbackRecordView>();
        foreach (var milestone in projectMilestones)
        {
            // This costs one latest-run query per milestone, plus one rollback lookup for each
            // rolled-back run.
            var run = await runs.GetLatestByMilestoneAsync(milestone.Id, cancellationToken);
            // The pattern matches only a non-null run whose status is RolledBack; a missing run or
            // any other status gets no entry.
            if (run is { Status: RunStatus.RolledBack })
            {
                rollbackViews[milestone.Id] = await DeliveryViews.RollbackViewAsync(
                    await rollbacks.GetByRunAsync(run.Id, cancellationToken), users, cancellationToken);
            }
        }
        // Summaries keep the order returned by ListByProjectAsync. Each milestone scans all items
        // twice: with 3 items assigned and 1 of them done, the counts are 3 and 1.
        return [.. projectMilestones.Select(milestone => new MilestoneSummary(
            milestone.Id.Value,
            milestone.Title,
            milestone.Description,
            milestone.Dates?.Start,
            milestone.Dates?.End,
            milestone.State.ToString(),
            items.Count(item => item.MilestoneId == milestone.Id),
            items.Count(item => item.MilestoneId == milestone.Id && item.Status == WorkItemStatus.Done),
            milestone.EpicId?.Value,
            milestone.EpicId is { } epicId && epicTitles.TryGetValue(epicId, out var epicTitle) ? epicTitle : null,
            [.. milestone.BlockedBy.Select(id => id.Value)],
            rollbackViews.GetValueOrDefault(milestone.Id)))];
    }
}
