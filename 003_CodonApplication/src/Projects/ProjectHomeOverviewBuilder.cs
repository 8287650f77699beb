/*
 * Builds the read model for a project's home page by combining the project record with its latest
 * run, work items, milestones, jobs, settings, presence entries, failure events and rollback
 * state. The query handler awaits the access policy before it calls the builder. BuildAsync
 * returns null as soon as the resolved git provider finds no project. Everything else is loaded
 * once. The milestone cards, latest failure and blocked-item list are then derived from those
 * lists, using shared id-to-title dictionaries.
 */
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Delivery;
using Codon.Application.Providers;
using Codon.Contracts.Projects;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Projects;

public sealed class ProjectHomeOverviewBuilder(
    IGitProviderFactory providers,
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IProjectSettingsRepository settings,
    IJobEventLog jobEvents,
    IRunRollbackRepository rollbacks,
    IRuntimePresence presence,
    ICurrentUser currentUser,
    IJobWaitReasons waits,
    IUserDirectory users)
{
    public async Task<ProjectHomeOverview?> BuildAsync(Domain.Common.ProjectId projectId, CancellationToken cancellationToken = default)
    {
        // A missing project ends the build here, before any repository is queried.
        var project = await providers.Resolve().GetProjectAsync(projectId.Value, cancellationToken);
        if (project is null) return null;

        var activeRuns = (await runs.ListActiveByProjectAsync(projectId, cancellationToken))
            .OrderByDescending(c => c.CreatedAt)
            .ToList();
        // The latest run drives the run view, jobs, presence, failure and rollback. When it is
        // null, those stay empty or null.
        var run = await runs.GetLatestByProjectAsync(projectId, cancellationToken);
        var items = await workItems.ListByProjectAsync(projectId, cancellationToken);
        var openMilestones = (await milestones.ListByProjectAsync(projectId, cancellationToken))
            .Where(milestone => milestone.State != MilestoneState.Delivered)
            .ToList();
        var runJobs = run is null ? [] : await jobs.ListByRunAsync(run.Id, cancellationToken);
        var projectSettings = await settings.GetAsync(projectId, cancellationToken);
        // ToDictionary throws if two work items share an Id.
        var itemTitles = items.ToDictionary(item => item.Id, item => item.Title);
        // Only non-delivered milestones are indexed. A run or blocker that points at a delivered
        // milestone therefore gets a null title or "(unknown)".
        var milestoneTitles = openMilestones.ToDictionary(milestone => milestone.Id, milestone => milestone.Title);
        var presences = run is null ? [] : await presence.ListAsync(cancellationToken);
        var now = DateTimeOffset.UtcNow;
        // Events are fetched only for failed jobs, and only when at least one job has failed.
        var failures = runJobs.Any(job => job.Status == JobStatus.Failed)
            ? await jobEvents.ListLatestStatusAsync(runJobs.Where(job => job.Status == JobStatus.Failed).Select(job => job.Id).ToList(), cancellationToken)
            : [];
        var rollback = run is null ? null
            : await DeliveryViews.RollbackViewAsync(await rollbacks.GetByRunAsync(run.Id, cancellationToken), users, cancellationToken);

        // Blocked items are unfinished items with at least one blocker. A blocker id missing from
        // itemTitles shows as "(unknown)". Autopilot reads as false when no settings exist.
        return new ProjectHomeOverview(
            ProjectSummaries.From(project),
            run is null ? null : DeliveryViews.Build(run, runJobs, itemTitles,
                milestoneTitles.GetValueOrDefault(run.MilestoneId), presences,
                projectSettings, now, currentUser.ExternalId, waits, rollback),
            openMilestones.Select(milestone => MilestoneView(milestone, items, activeRuns, milestoneTitles)).ToArray(),
            LatestFailure(run, runJobs, failures),
            items
                .Where(item => item.BlockedBy.Count > 0 && item.Status != WorkItemStatus.Done)
                .Select(item => new ProjectHomeBlockedItem(item.Id.Value, item.Title, item.Status.ToString(),
                    item.BlockedBy.Select(blocker => itemTitles.GetValueOrDefault(blocker, "(unknown)")).ToArray()))
                .ToArray(),
            AutopilotEnabled: projectSettings?.Autopilot == true,
            AutopilotMaxIterations: projectSettings?.AutopilotMaxIterations);
    }

    /// <summary>
    /// Progress counts only the items assigned to this milestone. For example, three items with one
    /// Done gives 1 done of 3.
    /// </summary>
    private static ProjectHomeMilestone MilestoneView(
        Milestone milestone,
        IReadOnlyList<WorkItem> items,
        IReadOnlyList<DevelopmentRun> activeRuns,
        IReadOnlyDictionary<Domain.Common.MilestoneId, string> milestoneTitles)
    {
        var milestoneItems = items.Where(item => item.MilestoneId == milestone.Id).ToList();
        return new ProjectHomeMilestone(
            milestone.Id.Value,
            milestone.Title,
            milestoneItems.Count(item => item.Status == WorkItemStatus.Done),
            milestoneItems.Count,
            milestone.State.ToString(),
            milestone.BlockedBy.Select(blocker => milestoneTitles.GetValueOrDefault(blocker, "(unknown)")).ToArray(),
            CanStart(milestone, milestoneItems, activeRuns));
    }

    /// <summary>
    /// A milestone can start only when it is Open, has at least one unfinished non-epic item, and
    /// no active run targets it. For example, a milestone holding just an epic and finished tasks
    /// cannot start.
    /// </summary>
    private static bool CanStart(Milestone milestone, IReadOnlyList<WorkItem> milestoneItems,
        IReadOnlyList<DevelopmentRun> activeRuns) =>
        milestone.State == MilestoneState.Open
        && milestoneItems.Any(item => item.Type != WorkItemType.Epic
            && item.Status != WorkItemStatus.Done)
        && activeRuns.All(run => run.MilestoneId != milestone.Id);

    /// <summary>
    /// The failing job is chosen by JobFailures.MostRecentlyFailed from the latest run's jobs.
    /// </summary>
    private static ProjectHomeFailure? LatestFailure(DevelopmentRun? run, IReadOnlyList<Job> runJobs,
        IReadOnlyList<JobEvent> failures)
    {
        if (run is null) return null;
        var job = JobFailures.MostRecentlyFailed(runJobs);
        if (job is null) return null;
        // If no event matches the job, a null message still goes to TruncateError. The timestamp
        // falls back to CreatedAt when CompletedAt is null.
        var message = failures.FirstOrDefault(eventItem => eventItem.JobId == job.Id)?.Data;
        return new ProjectHomeFailure(job.Id.Value, JobFailures.TruncateError(message),
            job.CompletedAt ?? job.CreatedAt);
    }
}

public sealed record GetProjectHomeOverviewQuery(Domain.Common.ProjectId ProjectId) : Application.Abstractions.Messaging.IQuery<ProjectHomeOverview?>;

public sealed class GetProjectHomeOverviewQueryHandler(
    IProjectAccessPolicy access,
    ProjectHomeOverviewBuilder builder) : Application.Abstractions.Messaging.IQueryHandler<GetProjectHomeOverviewQuery, ProjectHomeOverview?>
{
    /// <summary>
    /// The access check is awaited before the builder runs, so the builder itself does no
    /// authorization.
    /// </summary>
    public async Task<ProjectHomeOverview?> HandleAsync(GetProjectHomeOverviewQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        return await builder.BuildAsync(query.ProjectId, cancellationToken);
    }
}
