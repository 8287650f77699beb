using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

/// <summary>
/// Pure questions about a run's progress: what is stuck, what is orphaned,
/// whether a phase gate is open. No repositories, no I/O — just the run and
/// the backlog it is judged against.
/// </summary>
public static class RunReconciliation
{
    /// <summary>
    /// Pipeline work with no job in this run that is still scheduled, most
    /// important first.
    /// </summary>
    /// <param name="ignoreStage">
    /// Look for such items even when the run is no longer in its development
    /// stage.
    /// </param>
    public static IReadOnlyList<WorkItem> UnscheduledItems(
        DevelopmentRun run, IReadOnlyCollection<Job> runJobs, IEnumerable<WorkItem> projectItems, bool ignoreStage = false)
    {
        // Outside the development stage nothing is reported unless the caller asks for it.
        if (!ignoreStage && run.Stage != RunStage.Developing)
        {
            return [];
        }

        // A cancelled job does not count as scheduling its item, so an item whose only job was
        // cancelled is reported as unscheduled. Jobs without a work item are ignored.
        var scheduled = runJobs
            .Where(job => job.WorkItemId.HasValue && job.Status != JobStatus.Cancelled)
            .Select(job => job.WorkItemId!.Value)
            .ToHashSet();

        // Highest priority comes first, and ties are broken by id so the order is stable. For
        // example, priorities 3, 5, 5 yield the two 5s by id, then the 3.
        return
        [
            .. projectItems
                .Where(item => IsPipelineItem(run, item) && !scheduled.Contains(item.Id))
                .OrderByDescending(item => item.Priority)
                .ThenBy(item => item.Id.Value)
        ];
    }

    /// <summary>
    /// Pending jobs whose work item is no longer known, or no longer belongs
    /// to the run's milestone.
    /// </summary>
    public static IReadOnlyList<Job> OrphanedPendingJobs(
        DevelopmentRun run, IReadOnlyCollection<Job> runJobs,
        IReadOnlyDictionary<WorkItemId, WorkItem> projectItemsById)
        =>
        [
            .. runJobs
                .Where(job => job.Status == JobStatus.Pending
                    && job.WorkItemId is { } itemId
                    && (!projectItemsById.TryGetValue(itemId, out var item) || item.MilestoneId != run.MilestoneId))
        ];

    /// <summary>
    /// Which backlog items the QA gate is waiting on: the run's pipeline
    /// work still in development or failed.
    /// </summary>
    public static IReadOnlyList<WorkItem> ItemsBlockingQa(
        DevelopmentRun run, IEnumerable<WorkItem> projectItems)
        => [.. projectItems.Where(item => IsPipelineItem(run, item))];

    /// <summary>
    /// Development has stalled when some job has given up — stopped, or
    /// failed with every attempt spent — and none is still able to proceed.
    /// </summary>
    public static bool StuckInDevelopment(IReadOnlyCollection<Job> runJobs, int maxAttempts)
    {
        var jobs = runJobs.ToList();
        var anyBlocked = jobs.Any(job => job.Status is JobStatus.Pending or JobStatus.Running or JobStatus.Resuming
            || (job.Status == JobStatus.Failed && job.Attempts < maxAttempts));

        return jobs.Any(job => job.Status == JobStatus.Stopped
                    || (job.Status == JobStatus.Failed && job.Attempts >= maxAttempts))
               && !anyBlocked;
    }

    /// <summary>
    /// True when some review job still waiting to run belongs to a story
    /// whose review spend has reached the run's ceiling. No ceiling admits
    /// all work.
    /// </summary>
    public static bool ReviewWorkBlocked(
        IReadOnlyCollection<Job> runJobs, long? reviewCeiling,
        IReadOnlyList<RunJobTokenTotal> spend, int maxAttempts)
        => reviewCeiling is { } ceiling && runJobs.Any(job => job.IsReviewing && job.WorkItemId is { } itemId
            && (job.Status == JobStatus.Pending
                || (job.Status == JobStatus.Failed && job.Attempts < maxAttempts))
            && RunBudget.WorkItemReviewSpent(spend, itemId) >= ceiling);

    /// <summary>
    /// This is the gate's whole decision: enter QA once nothing is left,
    /// flag unscheduled pipeline work, flag a stuck run, or otherwise wait.
    /// </summary>
    public static DevelopingGateDecision EvaluateDevelopingGate(DevelopmentRun run, IReadOnlyCollection<Job> runJobs, IEnumerable<WorkItem> projectItems, int maxAttempts)
    {
        // Materialised once, because it is enumerated twice below and the source may be lazy or
        // single-pass.
        var pipelineItems = projectItems.ToList();
        // QA opens only when no pipeline item is in development or failed and every job has
        // reached a resting status; a Degraded job counts as resting.
        var incomplete = ItemsBlockingQa(run, pipelineItems).Count > 0
                         || runJobs.Any(job => !IsTerminal(job.Status));
        if (!incomplete)
        {
            return DevelopingGateDecision.EnterQa;
        }

        // Unscheduled work is checked before stuck jobs, so a run with both reports the
        // unscheduled item.
        if (UnscheduledItems(run, runJobs, pipelineItems).Count > 0)
        {
            return DevelopingGateDecision.FlagUnscheduledItem;
        }

        return StuckInDevelopment(runJobs, maxAttempts)
            ? DevelopingGateDecision.FlagStuckJob
            : DevelopingGateDecision.Wait;
    }

    /// <summary>
    /// Chores and items from other milestones never count, and only InDevelopment or Failed items
    /// do.
    /// </summary>
    private static bool IsPipelineItem(DevelopmentRun run, WorkItem item)
        => item.MilestoneId == run.MilestoneId && item.Type != WorkItemType.Chore
           && item.Status is WorkItemStatus.InDevelopment or WorkItemStatus.Failed;

    /// <summary>Whether a job has reached a resting status, so the run need not wait on it.</summary>
    public static bool IsTerminal(JobStatus status)
        => status is JobStatus.Succeeded or JobStatus.Failed or JobStatus.Stopped or JobStatus.Cancelled
            or JobStatus.Degraded;
}
