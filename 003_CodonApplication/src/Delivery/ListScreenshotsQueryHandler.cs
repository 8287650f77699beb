namespace Codon.Application.Delivery;

using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

/// <summary>
/// Lists a project's screenshots with each screenshot's source joined in: the run item the job
/// worked on (or the job kind) and the job's kind. Access-gated to the project.
/// </summary>
public sealed class ListScreenshotsQueryHandler : IQueryHandler<ListScreenshotsQuery, IReadOnlyList<ScreenshotView>>
{
    private readonly IScreenshotRepository screenshots;
    private readonly IJobRepository jobs;
    private readonly IWorkItemRepository workItems;
    private readonly IProjectAccessPolicy access;

    public ListScreenshotsQueryHandler(
        IScreenshotRepository screenshots,
        IJobRepository jobs,
        IWorkItemRepository workItems,
        IProjectAccessPolicy access)
    {
        this.screenshots = screenshots;
        this.jobs = jobs;
        this.workItems = workItems;
        this.access = access;
    }

    public async Task<IReadOnlyList<ScreenshotView>> HandleAsync(
        ListScreenshotsQuery query, CancellationToken cancellationToken)
    {
        // The gate runs before any repository read, so a caller without access gets no screenshot,
        // item or job data for the project.
        await this.access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        IReadOnlyList<ScreenshotInfo> items = await this.screenshots.ListByProjectAsync(query.ProjectId, cancellationToken);
        IReadOnlyList<WorkItem> planningItems = await this.workItems.ListByProjectAsync(query.ProjectId, cancellationToken);
        // ToDictionary throws on a duplicate key, so this relies on the project's work item ids
        // being distinct.
        Dictionary<WorkItemId, string> titles = planningItems.ToDictionary(item => item.Id, item => item.Title);

        // Resolve each distinct job once from its id.
        Dictionary<JobId, Job?> loaded = new();
        // Each distinct job is fetched once, one after another. For example, ten screenshots from
        // three jobs cost three lookups. A null result is cached too, so a missing job is not
        // fetched again.
        foreach (ScreenshotInfo item in items)
        {
            if (!loaded.ContainsKey(item.JobId))
            {
                loaded[item.JobId] = await this.jobs.GetAsync(item.JobId, cancellationToken);
            }
        }

        IReadOnlyList<ScreenshotView> views = [.. items.Select(item =>
        {
            // The loop above filled every screenshot's job id, so this lookup cannot miss. A
            // missing job gives an empty title and kind.
            Job? job = loaded[item.JobId];
            return new ScreenshotView(
                item.Id.Value,
                item.JobId.Value,
                SourceTitle(job, titles),
                job?.Kind.ToString() ?? string.Empty,
                item.Target,
                item.CreatedAt);
        })];
        return views;
    }

    // The item title the job worked on; the job kind when it ran on no item; empty when the job is gone.
    private static string SourceTitle(Job? job, Dictionary<WorkItemId, string> titles)
        => job is null
            ? string.Empty
            : job.WorkItemId is { } workItemId
                ? titles.GetValueOrDefault(workItemId, "(unknown)")
                : DeliveryViews.JobTitle(job.Kind);
}
