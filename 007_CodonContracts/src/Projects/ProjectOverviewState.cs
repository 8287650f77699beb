namespace Codon.Contracts.Projects;

using Codon.Contracts.Delivery;

/// <summary>
/// Pure, side-effect-free summary of a project's current run/milestone/work lineup.
/// Produced by the application layer from a single read pass so the dashboard,
/// status screen, and autopilot can all share one consistent honest view.
/// </summary>
public sealed record ProjectOverviewState(
    bool HasActiveRun,
    ProjectOverviewRun? Run,
    ProjectOverviewMilestone? Milestone,
    ProjectOverviewJobCounts JobCounts,
    ProjectOverviewFailure? LatestFailure,
    bool AutopilotEnabled,
    int? AutopilotMaxIterations,
    DateTimeOffset? LastActivityAt);

/// <summary>
/// Rollback defaults to null, so a run can be built without it.
/// </summary>
public sealed record ProjectOverviewRun(
    Guid RunId,
    string Status,
    string Stage,
    bool AwaitingHuman,
    bool Paused,
    RollbackRecordView? Rollback = null);

/// <summary>
/// Progress is kept as two raw counts (3 done of 4 total); nothing here checks that DoneItems stays
/// within TotalItems, so readers must handle a zero total before dividing.
/// </summary>
public sealed record ProjectOverviewMilestone(
    Guid MilestoneId,
    string Title,
    int DoneItems,
    int TotalItems,
    string State);

/// <summary>
/// The overview always carries this record, so having no jobs shows as zero counts rather than
/// null.
/// </summary>
public sealed record ProjectOverviewJobCounts(
    int Queued,
    int Running,
    int Failed);

/// <summary>
/// The most recent dead (terminal) delivery job for the project's active run,
/// surfaced as a durable banner so a quota/auth failure is never silent.
/// </summary>
public sealed record ProjectOverviewFailure(
    Guid JobId,
    Guid? WorkItemId,
    string Title,
    string Kind,
    int Attempts,
    string? Error,
    DateTimeOffset? OccurredAt);
