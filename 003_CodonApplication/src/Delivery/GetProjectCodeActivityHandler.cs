using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Builds the consolidated live Code Activity read model. Relevance, cursored file paths, and
/// committed work deliberately remain separate flags instead of being folded into one synthetic
/// status that the Web UI would have to reverse-engineer.
/// </summary>
public sealed class GetProjectCodeActivityHandler(
    IJobRepository jobs,
    IDevelopmentRunRepository runs,
    IWorkItemRepository workItems,
    IJobEventLog events,
    RepositoryReadService repository,
    IProjectAccessPolicy access) : IQueryHandler<GetProjectCodeActivityQuery, ProjectCodeActivityView>
{
    public async Task<ProjectCodeActivityView> HandleAsync(GetProjectCodeActivityQuery query, CancellationToken cancellationToken)
    {
        // Access is checked before any job, run or work-item data is loaded.
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        // One timestamp drives relevance, staleness and the returned view, so all three agree
        // within a single response.
        var now = DateTimeOffset.UtcNow;
        var projectJobs = await jobs.ListByProjectAsync(query.ProjectId, cancellationToken);
        var relevant = projectJobs.Where(job => CodeActivityProjection.IsRelevant(job, now)).ToList();
        // No relevant jobs means no run, work-item or repository lookups at all.
        if (relevant.Count == 0)
            return new ProjectCodeActivityView(now, [], []);

        var runIds = relevant.Select(job => job.RunId).ToList();
        var runById = (await runs.ListByIdsAsync(runIds, cancellationToken)).ToDictionary(run => run.Id);
        var items = await workItems.ListByProjectAsync(query.ProjectId, cancellationToken);
        var titles = items.ToDictionary(item => item.Id, item => item.Title);
        var jobViews = new List<CodeActivityJobView>(relevant.Count);
        var fileViews = new List<CodeActivityFileView>(relevant.Count * 2);

        foreach (var job in relevant)
        {
            var run = runById.GetValueOrDefault(job.RunId);
            // A job with no client cursor gets 0, which selects the first-load path below.
            var cursor = query.Cursors.GetValueOrDefault(job.Id.Value);
            // A first load seeds from the persisted lifecycle events. This small bounded tail lets
            // tool activity that ended minutes ago still classify the immediately terminal shell
            // session as past work without replaying the job's complete, unbounded history on every
            // poll. Subsequent polls remain incremental from the client cursor.
            var jobEvents = cursor > 0
                ? await events.ListSinceAsync(job.Id, cursor, CodeActivityProjection.MaxIncrementalEvents, cancellationToken)
                : await events.ListBeforeAsync(job.Id, long.MaxValue, 200, cancellationToken);
            // Null when there is no branch or base to compare, so only event-derived files are
            // shown.
            var committed = await CommittedChangesAsync(job, run, repository, query.ProjectId, cancellationToken);
            var lastActivity = await LastActivityAsync(events, job, jobEvents, cursor, cancellationToken);
            var view = CodeActivityProjection.Build(
                job,
                run,
                titles,
                jobEvents,
                committed,
                jobEvents.Count == 0 ? cursor : jobEvents[^1].Seq,
                lastActivity,
                now);
            jobViews.Add(view.Job);
            fileViews.AddRange(view.Files);
        }

        return new ProjectCodeActivityView(now, jobViews, fileViews);
    }

    private static async Task<IReadOnlyList<Contracts.Providers.GitFileChange>?> CommittedChangesAsync(
        Job job,
        DevelopmentRun? run,
        RepositoryReadService repository,
        Domain.Common.ProjectId projectId,
        CancellationToken cancellationToken)
    {
        var baseBranch = CodeActivityProjection.BaseBranch(run, job);
        // Null, not empty, means "no comparison available", which is distinct from "branch has no
        // changes".
        if (string.IsNullOrEmpty(job.Branch) || baseBranch is null) return null;
        var comparison = await repository.GetComparisonAsync(new GetRepositoryComparisonQuery(projectId, baseBranch, job.Branch), cancellationToken);
        // A failed comparison also yields null instead of failing the whole poll.
        return comparison.Value?.Changes;
    }

    /// <summary>
    /// Keep a live session's last activity time when an incremental poll brings no new events.
    /// The bounded preceding page is enough to find the latest earlier event without loading a
    /// long-running turn's complete event history.
    /// </summary>
    private static async Task<DateTimeOffset> LastActivityAsync(
        IJobEventLog events,
        Job job,
        IReadOnlyList<JobEvent> jobEvents,
        long cursor,
        CancellationToken cancellationToken)
    {
        if (jobEvents.Count > 0) return jobEvents[^1].CreatedAt;
        // Finished jobs and first loads without events fall back to the job's creation time.
        if (cursor == 0 || job.Status is not (JobStatus.Running or JobStatus.AwaitingPermission)) return job.CreatedAt;
        // The bound is cursor + 1 so the event the client already holds, at seq cursor, can be the
        // one returned.
        var preceding = await events.ListBeforeAsync(job.Id, cursor + 1, 1, cancellationToken);
        return preceding.Count == 0 ? job.CreatedAt : preceding[^1].CreatedAt;
    }
}
