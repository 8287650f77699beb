/*
 * Builds overview snapshots for many projects in one batch. Every requested project starts in the
 * idle state. Each repository is then queried once for all of the projects, and its results are
 * turned into in-memory lookups. A second pass replaces the idle state of each project that has a
 * latest run. The single-project overload runs the batch path with one id.
 */
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Assistant;
using Codon.Application.Delivery;
using Codon.Contracts.Delivery;
using Codon.Contracts.Projects;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Projects;

/// <summary>
/// Builds the project-level current-state snapshot from persisted repositories. This
/// composes the latest run with whether any run is active, milestone progress, job counts,
/// the latest failure, autopilot configuration, and latest activity into one view model.
/// </summary>
public sealed class ProjectOverviewStateBuilder(
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IMilestoneRepository milestones,
    IWorkItemRepository workItems,
    IProjectSettingsRepository settings,
    IJobEventLog jobEvents,
    IRunRollbackRepository rollbacks,
    IUserDirectory users)
{
    public async Task<ProjectOverviewState> BuildAsync(
        ProjectId projectId,
        CancellationToken cancellationToken = default)
    {
        // Indexing can't miss, because the batch path seeds every requested id, so a project
        // without runs comes back idle.
        var states = await BuildAsync([projectId], cancellationToken);
        return states[projectId];
    }

    public async Task<IReadOnlyDictionary<ProjectId, ProjectOverviewState>> BuildAsync(
        IReadOnlyCollection<ProjectId> projectIds,
        CancellationToken cancellationToken = default)
    {
        var idSet = projectIds.ToHashSet();
        var states = idSet.ToDictionary(id => id, _ => Idle());
        // Duplicate ids have already collapsed into the set. With no ids, the method returns
        // before any repository call.
        if (idSet.Count == 0)
        {
            return states;
        }

        // Active runs are listed without a project filter and narrowed to the requested projects
        // here.
        var activeRuns = (await runs.ListActiveAsync(cancellationToken))
            .Where(run => idSet.Contains(run.ProjectId))
            .ToList();
        var latestRuns = (await runs.ListLatestByProjectsAsync(idSet, cancellationToken)).ToList();
        var latestByProject = latestRuns.ToDictionary(run => run.ProjectId);

        // Jobs and milestones are loaded for active and latest runs together, so one query serves
        // both sets.
        var relevantRuns = activeRuns.Concat(latestRuns).Distinct().ToList();
        var runJobs = await jobs.ListByRunIdsAsync(
            relevantRuns.Select(run => run.Id).ToList(), cancellationToken);
        var activeMilestones = await milestones.ListByIdsAsync(
            relevantRuns.Select(run => run.MilestoneId).Distinct().ToList(), cancellationToken);
        var milestonesById = activeMilestones.ToDictionary(milestone => milestone.Id);
        var milestoneItems = await workItems.ListByMilestoneIdsAsync(
            milestonesById.Keys.ToList(), cancellationToken);
        // Rollbacks are read only for the latest runs, because only the latest run's row shows
        // one.
        var rollbacksByRun = (await rollbacks.ListByRunIdsAsync(
            latestRuns.Select(run => run.Id).ToList(), cancellationToken))
            .ToDictionary(record => record.RunId);
        // Latest status events are fetched only for failed jobs, where they supply the failure's
        // error text.
        var failures = await jobEvents.ListLatestStatusAsync(
            runJobs.Where(job => job.Status == JobStatus.Failed).Select(job => job.Id).ToList(),
            cancellationToken);
        var settingsRows = await settings.ListByProjectIdsAsync(idSet, cancellationToken);

        // Projects with no latest run are never visited and keep the idle state seeded above.
        foreach (var (projectId, present) in latestByProject)
        {
            // HasActiveRun counts any active run, even one that isn't the latest. Job counts
            // and failure use only the latest run's jobs.
            var activeForProject = activeRuns.Where(run => run.ProjectId == projectId).ToList();
            var projectJobs = runJobs.Where(job => job.RunId == present.Id).ToList();
            var projectSettings = settingsRows.FirstOrDefault(candidate => candidate.ProjectId == projectId);
            // Autopilot counts as enabled only when a settings row exists with Autopilot set to
            // true; without a row, the iteration limit is null. The rollback view is awaited once
            // per project, inside this loop.
            states[projectId] = new ProjectOverviewState(
                HasActiveRun: activeForProject.Count > 0,
                Run: RunRow(
                    present,
                    await DeliveryViews.RollbackViewAsync(rollbacksByRun.GetValueOrDefault(present.Id), users, cancellationToken)),
                Milestone: Milestone(present, milestonesById, milestoneItems),
                JobCounts: Counts(projectJobs),
                LatestFailure: LatestFailure(projectJobs, milestoneItems, failures),
                AutopilotEnabled: projectSettings?.Autopilot == true,
                AutopilotMaxIterations: projectSettings?.AutopilotMaxIterations,
                LastActivityAt: LastActivity(present, projectJobs));
        }

        return states;
    }

    /// <summary>
    /// This is the state for a project with no latest run: no run, milestone or failure, and all
    /// job counts zero.
    /// </summary>
    private static ProjectOverviewState Idle() => new(
        HasActiveRun: false,
        Run: null,
        Milestone: null,
        JobCounts: new ProjectOverviewJobCounts(0, 0, 0),
        LatestFailure: null,
        AutopilotEnabled: false,
        AutopilotMaxIterations: null,
        LastActivityAt: null);

    /// <summary>
    /// Status and stage are sent as enum names; the two flags mark a run that awaits a human and a
    /// failed run.
    /// </summary>
    private static ProjectOverviewRun RunRow(
        DevelopmentRun run,
        RollbackRecordView? rollbackView) => new(
            run.Id.Value,
            run.Status.ToString(),
            run.Stage.ToString(),
            run.Stage == RunStage.AwaitingHuman,
            run.Status == RunStatus.Failed,
            rollbackView);

    private static ProjectOverviewMilestone? Milestone(
        DevelopmentRun run,
        IReadOnlyDictionary<MilestoneId, Milestone> activeMilestones,
        IReadOnlyList<WorkItem> milestoneItems)
    {
        // A run whose milestone the milestone query didn't return gets no milestone row.
        var milestone = activeMilestones.GetValueOrDefault(run.MilestoneId);
        if (milestone is null)
        {
            return null;
        }

        // Progress counts Done items against all items of the milestone; for example, 2 Done among
        // 5 items gives 2 of 5.
        var items = milestoneItems.Where(item => item.MilestoneId == milestone.Id).ToList();
        return new ProjectOverviewMilestone(
            milestone.Id.Value,
            milestone.Title,
            items.Count(item => item.Status == WorkItemStatus.Done),
            items.Count,
            milestone.State.ToString());
    }

    /// <summary>
    /// Assigned and Running both count as running. Jobs in any other status are left out of all three
    /// counts.
    /// </summary>
    private static ProjectOverviewJobCounts Counts(IReadOnlyList<Job> projectJobs) => new(
        projectJobs.Count(job => job.Status == JobStatus.Pending),
        projectJobs.Count(job => job.Status is JobStatus.Assigned or JobStatus.Running),
        projectJobs.Count(job => job.Status == JobStatus.Failed));

    private static ProjectOverviewFailure? LatestFailure(
        IReadOnlyList<Job> projectJobs,
        IReadOnlyList<WorkItem> milestoneItems,
        IReadOnlyList<JobEvent> failures)
    {
        // The shared failure helper chooses which failed job counts as latest; if it finds none,
        // there is no failure row.
        var job = JobFailures.MostRecentlyFailed(projectJobs);
        if (job is null)
        {
            return null;
        }

        // The error is the data of the job's latest status event, and it stays null when no such
        // event was returned.
        var error = failures.FirstOrDefault(eventItem => eventItem.JobId == job.Id)?.Data;
        // A job without a work item, or with one outside the loaded milestone items, falls back to
        // the kind title.
        var title = job.WorkItemId is { } workItemId
            ? milestoneItems.FirstOrDefault(item => item.Id == workItemId)?.Title
              ?? DeliveryViews.JobTitle(job.Kind)
            : DeliveryViews.JobTitle(job.Kind);
        return new ProjectOverviewFailure(
            job.Id.Value,
            job.WorkItemId?.Value,
            title,
            job.Kind.ToString(),
            job.Attempts,
            JobFailures.TruncateError(error),
            job.CompletedAt);
    }

    /// <summary>
    /// Returns the latest of the run's creation time and each job's creation and completion times.
    /// For example, a run at 10:00 with a job created at 10:05 and completed at 10:20 gives 10:20.
    /// The run's time keeps the sequence non-empty, so a run with no jobs yields its own creation
    /// time.
    /// </summary>
    private static DateTimeOffset? LastActivity(
        DevelopmentRun run,
        IReadOnlyList<Job> projectJobs) => new[] { run.CreatedAt }
        .Concat(projectJobs.Select(job => job.CreatedAt))
        .Concat(projectJobs.Where(job => job.CompletedAt is not null).Select(job => job.CompletedAt!.Value))
        .Max();
}
