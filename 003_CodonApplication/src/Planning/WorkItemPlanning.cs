/*
 * Stateless helpers shared by the planning handlers: an optimistic version check, mapping save
 * conflicts to version conflicts, filtering blocker ids, and validating a parent link. The
 * validation methods work on the full list of project items that the caller has loaded.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

internal static class WorkItemPlanning
{
    public static void EnsureVersionMatches(WorkItem item, int? expectedVersion)
    {
        if (expectedVersion is int expected && expected != item.Version)
            throw new WorkItemVersionConflictException(item.ProjectId, item.Id, expected, item.Version, null);
    }

    public static async Task SaveAsync(
        IUnitOfWork unitOfWork, WorkItem item, int? expectedVersion, CancellationToken cancellationToken)
    {
        try
        {
            await unitOfWork.SaveChangesAsync(cancellationToken);
        }
        catch (ConcurrencyConflictException exception) when (expectedVersion is not null)
        {
            // A store conflict is rewrapped only when the caller supplied a version, with the
            // original exception as the inner one. Otherwise it propagates unchanged.
            throw new WorkItemVersionConflictException(
                item.ProjectId, item.Id, expectedVersion.Value, item.Version, exception);
        }
    }

    public static List<WorkItemId> ValidateBlockers(
        IReadOnlyList<WorkItem> projectItems, WorkItemId self, IReadOnlyList<WorkItemId> requested)
    {
        HashSet<WorkItemId> ids = projectItems.Select(item => item.Id).ToHashSet();
        // Duplicates, the item's own id, and ids outside the project are dropped silently rather
        // than rejected.
        return requested.Distinct().Where(id => id != self && ids.Contains(id)).ToList();
    }

    public static void EnsureParentValid(
        IReadOnlyList<WorkItem> projectItems, WorkItemId itemId, WorkItemId parentId)
    {
        // The parent must be one of the loaded project items. A cycle check follows only after
        // this passes.
        if (projectItems.All(item => item.Id != parentId))
            throw new NotFoundException($"Parent work item '{parentId.Value}' was not found in this project.");

        if (WouldCycle(projectItems, itemId, parentId))
            throw new DomainException("Setting this parent would create a cycle.");
    }

    public static bool WouldCycle(IReadOnlyList<WorkItem> items, WorkItemId itemId, WorkItemId parentId)
    {
        // ToDictionary throws if two items share an id.
        Dictionary<WorkItemId, WorkItem> byId = items.ToDictionary(item => item.Id);
        WorkItemId? step = parentId;
        // The loop walks up from the proposed parent through ParentId links and returns true on
        // reaching the item itself. For example, with B's parent A, setting A's parent to B visits
        // B, then A, and finds a cycle. The guard caps the walk at Count + 1 steps, so an existing
        // loop elsewhere ends with false. An id absent from the list also ends the walk.
        for (int guard = items.Count + 1; step is { } current && guard-- > 0; step = byId.TryGetValue(current, out WorkItem? found) ? found.ParentId : null)
        {
            if (current == itemId)
                return true;
        }

        return false;
    }
}
