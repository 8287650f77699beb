using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

/// <summary>
/// Orders a milestone's issues for execution.
///
/// An issue is not scheduled until everything it is blocked by within the milestone
/// has been scheduled, and among the issues that are ready the highest priority goes
/// first. Dependencies on issues outside the milestone are ignored here.
/// </summary>
public static class DevelopmentScheduler
{
    /// <summary>
    /// The milestone's issues in the order they should run. Every issue appears exactly
    /// once. When the blocking links form a cycle none of the issues involved can ever
    /// become ready, so the issues left over are scheduled anyway instead of stalling the run.
    /// </summary>
    public static IReadOnlyList<WorkItem> BuildOrder(IReadOnlyCollection<WorkItem> items)
    {
        var ids = items.Select(item => item.Id).ToHashSet();
        // Duplicate ids in items make ToDictionary throw.
        var remaining = items.ToDictionary(item => item.Id);
        var done = new HashSet<WorkItemId>();
        var order = new List<WorkItem>(items.Count);
        while (remaining.Count > 0)
        {
            // Blockers outside the milestone are filtered out against ids, so they never hold an
            // issue back.
            var ready = remaining.Values
                .Where(item => item.BlockedBy.Where(ids.Contains).All(done.Contains))
                .ToList();
            if (ready.Count == 0)
            {
                // Every remaining issue is blocked, so all of them are released in one batch. For
                // example, A blocked by B and B blocked by A both go out in priority order.
                ready = remaining.Values.ToList();
            }

            // The whole batch is added before the next pass. A high-priority issue that becomes
            // ready later still follows lower-priority issues from this batch. Ties are broken by
            // id so the order is repeatable.
            foreach (var item in ready.OrderByDescending(item => item.Priority).ThenBy(item => item.Id.Value))
            {
                order.Add(item);
                done.Add(item.Id);
                remaining.Remove(item.Id);
            }
        }

        return order;
    }
}
