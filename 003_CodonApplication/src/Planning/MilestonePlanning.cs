using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

/// <summary>Rules shared by the milestone commands: date window, epic check, and the blocker graph.</summary>
internal static class MilestonePlanning
{
    /// <summary>
    /// One given date yields a one-day range on that date, and neither yields no range, so a lone
    /// end date still produces a window starting on that same day.
    /// </summary>
    public static DateRange? Dates(DateOnly? start, DateOnly? end) =>
        start is not null && end is not null ? DateRange.Between(start.Value, end.Value)
        : start is not null ? DateRange.Between(start.Value, start.Value)
        : end is not null ? DateRange.Between(end.Value, end.Value)
        : null;

    /// <summary>The epic a milestone is tied to must exist in the same project.</summary>
    public static async Task ValidateEpicAsync(
        IWorkItemRepository workItems,
        ProjectId projectId,
        WorkItemId? epicId,
        CancellationToken cancellationToken)
    {
        if (epicId is not { } id)
        {
            return;
        }

        var epic = await workItems.GetAsync(id, cancellationToken);
        // A missing item, an item from another project and a non-epic item all raise the same
        // not-found error.
        if (epic is null || epic.ProjectId != projectId || epic.Type != WorkItemType.Epic)
        {
            throw new NotFoundException($"Epic '{id.Value}' was not found in this project.");
        }
    }

    /// <summary>
    /// Unknown ids and the milestone itself are dropped; a blocker that would close a cycle through the
    /// milestone being edited is rejected.
    /// </summary>
    public static List<MilestoneId> ValidateBlockers(
        IReadOnlyList<Milestone> projectMilestones,
        MilestoneId? self,
        IReadOnlyList<MilestoneId> requested)
    {
        // Throws if the list holds two milestones with the same id.
        var byId = projectMilestones.ToDictionary(milestone => milestone.Id);
        var accepted = new List<MilestoneId>();
        // Duplicate requested ids count once, and first-seen order is kept.
        foreach (var candidate in requested.Distinct())
        {
            if (candidate == self || !byId.ContainsKey(candidate))
            {
                continue;
            }

            // Blocking this one by C is only legal if C cannot already reach it through its own blockers.
            if (self is { } current && CreatesCycle(byId, current, candidate))
            {
                // Throws on the first cyclic candidate, so the caller gets no partial list.
                throw new DomainException("Setting this blocker would create a cycle between milestones.");
            }

            accepted.Add(candidate);
        }

        return accepted;
    }

    /// <summary>
    /// Walks stored BlockedBy links depth-first from the candidate. If A is blocked by B, making B
    /// blocked by A starts at A, reaches B (self) and reports a cycle.
    /// </summary>
    private static bool CreatesCycle(
        Dictionary<MilestoneId, Milestone> byId,
        MilestoneId self,
        MilestoneId blocker)
    {
        var stack = new Stack<MilestoneId>();
        stack.Push(blocker);
        var visited = new HashSet<MilestoneId>();
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            if (current == self)
            {
                return true;
            }

            // Visited ids stop loops in already cyclic data. Ids missing from the project are dead
            // ends.
            if (visited.Add(current) && byId.TryGetValue(current, out var milestone))
            {
                foreach (var next in milestone.BlockedBy)
                {
                    stack.Push(next);
                }
            }
        }

        return false;
    }
}
