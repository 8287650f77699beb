namespace Codon.Contracts.Projects;

using Codon.Contracts.Delivery;

/// <summary>
/// One-view summary of a project for the web control plane's Home tab.
/// Composes live state — the project's settings, its current run, milestone
/// progress, and the latest blockers/failure — into the shape the Home view needs,
/// so the view doesn't have to call several endpoints and join them client-side.
/// </summary>
public sealed record ProjectHomeOverview(
    ProjectSummary Project,
    DevelopmentRunView? Run,
    IReadOnlyList<ProjectHomeMilestone> Milestones,
    ProjectHomeFailure? LatestFailure,
    IReadOnlyList<ProjectHomeBlockedItem> BlockedItems,
    bool AutopilotEnabled,
    int? AutopilotMaxIterations);

/// <summary>One milestone's progress and whether the run is blocked on it.</summary>
public sealed record ProjectHomeMilestone(
    Guid MilestoneId,
    string Title,
    int DoneItems,
    int TotalItems,
    string State,
    IReadOnlyList<string> Blockers,
    bool CanStart);

/// <summary>An open work item that is waiting on something (see WorkItemView.BlockedBy).</summary>
public sealed record ProjectHomeBlockedItem(
    Guid WorkItemId,
    string Title,
    string Status,
    IReadOnlyList<string> BlockedBy);

/// <summary>
/// The project's latest failure, keyed by the job it came from. Only JobId is guaranteed. Error and
/// OccurredAt are nullable, so the Home view must render a failure that has no recorded message or
/// time rather than assume both are present.
/// </summary>
public sealed record ProjectHomeFailure(Guid JobId, string? Error, DateTimeOffset? OccurredAt);

/// <summary>One entry in a project's cross-run activity timeline.</summary>
public sealed record ProjectActivityEntry(
    Guid JobId,
    string JobTitle,
    string Kind,
    string Text,
    DateTimeOffset CreatedAt);
