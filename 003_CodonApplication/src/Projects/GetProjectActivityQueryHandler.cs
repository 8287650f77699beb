/*
 * Lists the activity of a project's latest run: after an access check, it loads that run's jobs
 * and fetches their recent events under a clamped limit. Each event becomes one entry, labelled
 * with a job title. The title is the job's work-item title when there is one, and otherwise a
 * title derived from the job kind. A project with no run yields an empty list.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Projects;

namespace Codon.Application.Projects;

/// <summary>
/// Returns the project's job activity (FR-032) from the latest run, using the run
/// dashboard's bounded event window (<see cref="IJobEventLog.ClampFetchLimit"/>).
/// </summary>
public sealed class GetProjectActivityQueryHandler(
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IWorkItemRepository workItems,
    IJobEventLog jobEvents,
    IProjectAccessPolicy access)
    : IQueryHandler<GetProjectActivityQuery, IReadOnlyList<ProjectActivityEntry>>
{
    public async Task<IReadOnlyList<ProjectActivityEntry>> HandleAsync(
        GetProjectActivityQuery query,
        CancellationToken cancellationToken)
    {
        // FR-062: viewing activity is view access, checked before any run or job is read.
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var run = await runs.GetLatestByProjectAsync(query.ProjectId, cancellationToken);
        if (run is null)
        {
            // With no run there are no jobs or events to read, so the remaining repository calls
            // are skipped.
            return [];
        }

        var runJobs = await jobs.ListByRunAsync(run.Id, cancellationToken);
        var events = await jobEvents.ListRecentByJobIdsAsync(
            runJobs.Select(job => job.Id).ToList(),
            IJobEventLog.ClampFetchLimit(query.Limit),
            cancellationToken);
        var items = await workItems.ListByProjectAsync(query.ProjectId, cancellationToken);
        // The title lookup spans every work item of the project, not just those of the run's jobs.
        var itemTitles = items.ToDictionary(item => item.Id, item => item.Title);

        var entries = new List<ProjectActivityEntry>();
        // Entries keep the order in which the event log returned the events.
        entries.AddRange(events.Select(eventItem => new ProjectActivityEntry(
            eventItem.JobId.Value,
            JobTitle(eventItem, runJobs, itemTitles),
            eventItem.Kind,
            eventItem.Text,
            eventItem.CreatedAt)));
        return entries;
    }

    private static string JobTitle(
        Codon.Domain.Delivery.JobEvent eventItem,
        IReadOnlyList<Codon.Domain.Delivery.Job> runJobs,
        IReadOnlyDictionary<Codon.Domain.Common.WorkItemId, string> itemTitles)
    {
        var job = runJobs.FirstOrDefault(candidate => candidate.Id == eventItem.JobId);
        if (job is null)
        {
            // An event whose job isn't among the run's jobs gets an empty title rather than an
            // error.
            return string.Empty;
        }

        // A job whose work-item id is missing from the dictionary gets the kind title, the same as
        // a job without a work item.
        return job.WorkItemId is { } workItemId
            ? itemTitles.GetValueOrDefault(workItemId, Delivery.DeliveryViews.JobTitle(job.Kind))
            : Delivery.DeliveryViews.JobTitle(job.Kind);
    }
}
