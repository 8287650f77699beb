namespace Codon.Contracts.Projects;

/// <summary>
/// Notification kinds that bypass per-user subscriptions. These are operator-breaking events: when something like an AI quota
/// cutoff (<see cref="JobFailed"/>) or a stuck run (<see cref="RunNeedsHuman"/>) happens, the whole team needs to know,
/// not just users with a subscription set up.
/// </summary>
public static class AppNotificationKind
{
    /// <summary>
    /// Covers AI quota cutoffs as well as plain job failures, so the whole team hears of it.
    /// </summary>
    public const string JobFailed = "job-failed";
    /// <summary>
    /// Raised when a run is stuck and cannot go on without an operator.
    /// </summary>
    public const string RunNeedsHuman = "run-needs-human";
    /// <summary>An AI QA gate finished: the producing agent's output needs a reviewer decision (<c>awaiting-qa-review</c>).</summary>
    public const string QaVerdict = "qa-verdict";
    /// <summary>A documentation-impact pass left a staged doc diff to review.</summary>
    public const string DocsPassCompleted = "docs-pass-completed";
    /// <summary>A documentation-impact pass failed or crashed and left a run blocked.</summary>
    public const string DocsPassFailed = "docs-pass-failed";
    /// <summary>A milestone branch was merged into the mission branch by the operator.</summary>
    public const string MilestoneMerged = "milestone-merged";
    /// <summary>An autopilot re-plan revoked a completed milestone and asked the operator to rebuild it.</summary>
    public const string MilestoneRollbackRequested = "milestone-rollback-requested";
    /// <summary>The revoked milestone's workspace rollback was applied.</summary>
    public const string MilestoneRollbackCompleted = "milestone-rollback-completed";
    /// <summary>A run was paused; its agent subprocesses were cancelled at safe boundaries.</summary>
    public const string RunPaused = "run-paused";
    /// <summary>A run was cancelled; its work branches were left in place for review.</summary>
    public const string RunCancelled = "run-cancelled";
    /// <summary>Autopilot started a planning job toward a new deliverable.</summary>
    public const string AutopilotPlanning = "autopilot-planning";
    /// <summary>The assistant posted a follow-up question and is parked on the reply.</summary>
    public const string AssistantQuestion = "assistant-question";
    /// <summary>The orchestrator parked work (<c>awaiting-approval</c>) until an operator decision arrived.</summary>
    public const string JobNeedsApproval = "job-needs-approval";

    /// <summary>
    /// The full set of kinds that bypass per-user subscriptions; a constant declared above but left
    /// out of this array is not part of that set. Keep exactly one entry per constant, with no
    /// duplicates.
    /// </summary>
    public static readonly string[] All =
    [
        JobFailed,
        RunNeedsHuman,
        QaVerdict,
        DocsPassCompleted,
        DocsPassFailed,
        MilestoneMerged,
        MilestoneRollbackRequested,
        MilestoneRollbackCompleted,
        RunPaused,
        RunCancelled,
        AutopilotPlanning,
        AssistantQuestion,
        JobNeedsApproval,
    ];
}
