using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

/// <summary>Pending-job ordering for a development run.</summary>
public static class DevelopmentAssignment
{
    /// <summary>All eligible pending work-item jobs — those whose in-run blockers have succeeded — in consumption order.</summary>
    public static IReadOnlyList<Job> EligiblePendingJobs(
        IReadOnlyCollection<Job> jobs,
        IReadOnlyDictionary<WorkItemId, WorkItem> workItemsById)
    {
        var runJobs = jobs.Where(job => job.WorkItemId is not null).ToList();
        // Blockers without a job in this run are ignored when checking readiness.
        var inRun = runJobs.Select(job => job.WorkItemId!.Value).ToHashSet();
        // An item counts as done if any of its jobs in the run succeeded.
        var succeeded = runJobs.Where(job => job.IsSuccess).Select(job => job.WorkItemId!.Value).ToHashSet();

        return runJobs
            .Where(job => job.Status == JobStatus.Pending && BlockersSatisfied(job, workItemsById, inRun, succeeded))
            .OrderBy(job => job.Order)
            .ToList();
    }

    /// <summary>Next job to consume: the first eligible pending work-item job by order, otherwise the next pending synthesized job.</summary>
    public static Job? NextPendingJob(
        IReadOnlyCollection<Job> jobs,
        IReadOnlyDictionary<WorkItemId, WorkItem> workItemsById)
    {
        var eligible = EligiblePendingJobs(jobs, workItemsById);
        // Ready work-item jobs always run before synthesized jobs, even those with a lower Order.
        if (eligible.Count > 0) return eligible[0];

        // No work-item job is ready; fall back to the next synthesized job in order.
        return jobs
            .Where(job => job.WorkItemId is null && job.Status == JobStatus.Pending)
            .OrderBy(job => job.Order)
            .FirstOrDefault();
    }

    private static bool BlockersSatisfied(
        Job job, IReadOnlyDictionary<WorkItemId, WorkItem> workItemsById,
        HashSet<WorkItemId> inRun, HashSet<WorkItemId> succeeded)
    {
        if (job.WorkItemId is { } itemId && workItemsById.TryGetValue(itemId, out var item))
            return item.BlockedBy.Where(inRun.Contains).All(succeeded.Contains);

        // A job whose work item is absent from the map is treated as unblocked.
        return true;
    }
}
