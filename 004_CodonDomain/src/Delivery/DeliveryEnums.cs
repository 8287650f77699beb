/*
 * Declares the enumerations that name delivery states: run status and stage, job kind, phase and
 * status, approvals, review entries, rollback outcomes, worker backends, reclaim results and
 * worker presence.
 */
namespace Codon.Domain.Delivery;

/// <summary>
/// No member here or in any enum below has an explicit value, so members number from 0 in
/// declaration order, and inserting one renumbers every member after it.
/// </summary>
public enum RunStatus
{
    Planning,
    Running,
    Paused,
    RetryScheduled,
    RateLimited,
    Stopped,
    Completed,
    Failed,
    Cancelled,
    RolledBack
}

public enum RunStage
{
    Developing,
    Qa,
    Triage,
    Docs,
    ReadyToMerge,
    Merging,
    AwaitingHuman,
    AwaitingApproval
}

public enum JobKind
{
    Implement,
    Review,
    Qa,
    Build,
    Verification,
    Planning,
    Analysis,
    Comprehension,
    Milestoning,
    OneOffTask,
    OneOffPull,
    OneOffIssue,
    ApplicationTesting,
    SecurityReview,
    Docs,
    MilestoneQa,
    MilestoneFix,
    MilestoneMerge,
    MilestoneRevert
}

/// <summary>Implementing is the default: new jobs start in it.</summary>
public enum JobPhase
{
    Implementing,
    Reviewing,
    Fixing,
    Merging
}

/// <summary>
/// Pending is member 0, so a JobStatus that was never assigned reads as Pending.
/// </summary>
public enum JobStatus
{
    Pending,
    Queued,
    Assigned,
    Running,
    Executing,
    Waiting,
    AwaitingPermission,
    Resuming,
    Cancelling,
    Succeeded,
    NoChanges,
    NeedsReview,
    Degraded,
    Failed,
    Stopped,
    Cancelled
}

/// <summary>What a job asks a person to approve; the lower-case name is the wire form.</summary>
public enum ApprovalKind
{
    Host,
    Mcp
}

public enum ApprovalStatus
{
    Pending,
    Approved,
    Rejected,
    Expired
}

public enum ReviewAuthor
{
    Reviewer,
    Human,
    Assistant
}

public enum ReviewEntryKind
{
    Message,
    Flag
}

public enum RollbackOutcome
{
    Pending,
    Succeeded,
    Failed
}

public enum WorkerExecutionBackend
{
    Docker,
    Native
}

public enum WorkerReclaimScopeState
{
    Succeeded,
    Skipped,
    Refused,
    Failed
}

/// <summary>
/// Pending is member 0 and so the value of a WorkerReclaimStatus left unset.
/// </summary>
public enum WorkerReclaimStatus
{
    Pending,
    Completed,
    NotConnected,
    TimedOut,
    Refused,
    Failed
}

/// <summary>
/// Offline is member 0, so a WorkerStatus never assigned reads as Offline.
/// </summary>
public enum WorkerStatus
{
    Offline,
    Online
}
