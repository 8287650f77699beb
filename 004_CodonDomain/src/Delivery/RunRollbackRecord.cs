using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// An audited reversion of something that carried a persisted merge sha (spec 1.18): a
/// functional-area row (spec 34.5) is the only such projection today, so that is the sole value
/// ever recorded in practice -- the type itself stays generic over what may carry a merge sha.
///
/// Safe by construction: its one aggregate only appends a compensating commit on top of that
/// merge on its recorded base branch (a project's main branch,
/// <see cref="TransformContracts.MainBranchFallback"/>, until per-project delivery targets exist
/// — spec 25.8), rebuilding from the current recorded history each time rather than patching in
/// place — earlier runs' merges past the same change are what
/// such an append exists to undo. History is never rewritten
/// (<see cref="TransformContracts.RunRollback"/>). Requested by a person or the assistant
/// (<see cref="TransformContracts.CreateRunRollbackRequestTool"/>), approved by a person like any
/// other request, and advances the stored outcome once the engine's compensating commit (or its
/// recorded failure) lands.
/// </summary>
public sealed class RunRollbackRecord : IProjectScoped
{
    /// <summary>
    /// The most failure detail a rollback record retains (spec 1.18): a <c>git revert</c> failing on
    /// a conflict dumps hundreds of lines diffing every file that moved between the original merge
    /// and now -- none of it worth retaining once the failure itself has been read, and it would
    /// otherwise bloat every later rollback to the assistant reading this record back. Truncation is
    /// a UI/storage detail only: the raw command output was already logged in full by the engine
    /// before this record was ever written.
    /// </summary>
    public const int MaxFailureDetailLength = 1024;

    /// <summary>
    /// Private so every record starts through Create, in the Pending state.
    /// </summary>
    private RunRollbackRecord() { }

    public Guid Id { get; private init; }

    public ProjectId ProjectId { get; private init; }

    public DevelopmentRunId RunId { get; private init; }

    public string ActorExternalId { get; private init; }

    /// <summary>
    /// 25.2's vocabulary — every change requires a reason, so the detail ledger can explain the
    /// reversion; the UI labels the field Reason while the wire contract (transform-contracts.json
    /// acp.run_rollback.request) keeps the original `reason` field name.
    /// </summary>
    public string Reason { get; private init; }

    public DateTimeOffset RequestedAt { get; private init; }

    /// <summary>
    /// A functional-area row's <see cref="AreaStateEventKind.Promoted"/> merge sha (spec 34.5) — the
    /// only kind of value this type carries today.
    /// </summary>
    public string MergeCommitSha { get; private init; }

    /// <summary>
    /// The compensating commit the engine created once the rollback eventually applied (spec 1.18);
    /// null until <see cref="Succeed"/> runs.
    /// </summary>
    public string RevertCommitSha { get; private set; }

    public RollbackOutcome Outcome { get; private set; }

    /// <summary>Set only when <see cref="Outcome"/> is <see cref="RollbackOutcome.Failed"/> -- why it failed.</summary>
    public string FailureDetail { get; private set; }

    /// <summary>
    /// A new record is always Pending, with no revert sha and no failure detail. The actor, reason
    /// and merge sha must be non-blank. CreateVersion7 gives time-ordered ids.
    /// </summary>
    public static RunRollbackRecord Create(
        DevelopmentRunId runId, ProjectId projectId, string actorExternalId, string reason, string mergeCommitSha) =>
        new()
        {
            Id = Guid.CreateVersion7(),
            ProjectId = projectId,
            RunId = runId,
            ActorExternalId = Guard.NotBlank(actorExternalId),
            Reason = Guard.NotBlank(reason),
            RequestedAt = DateTimeOffset.UtcNow,
            MergeCommitSha = Guard.NotBlank(mergeCommitSha),
            Outcome = RollbackOutcome.Pending,
        };

    /// <summary>
    /// Records that the engine's compensating commit landed (spec 1.18).
    /// </summary>
    public void Succeed(string revertCommitSha)
    {
        // Outcomes move one way, once: from Pending to Succeeded or Failed. A second Succeed or
        // Fail on the same record throws, even with identical arguments.
        if (Outcome != RollbackOutcome.Pending)
            throw new DomainException($"A rollback record that is {Outcome} cannot change outcome.");
        RevertCommitSha = revertCommitSha;
        Outcome = RollbackOutcome.Succeeded;
    }

    /// <summary>Records that the rollback could not apply: <paramref name="detail"/> is truncated to
    /// <see cref="MaxFailureDetailLength"/> (spec 1.18) — the raw, untruncated output is logged separately.</summary>
    public void Fail(string detail)
    {
        if (Outcome != RollbackOutcome.Pending)
            throw new DomainException($"A rollback record that is {Outcome} cannot change outcome.");
        // Example: a 5,000-character detail keeps its first 1,024 characters, a detail of exactly
        // 1,024 is kept whole, and null stays null.
        FailureDetail = detail is not null && detail.Length > MaxFailureDetailLength ? detail[..MaxFailureDetailLength] : detail;
        Outcome = RollbackOutcome.Failed;
    }
}
