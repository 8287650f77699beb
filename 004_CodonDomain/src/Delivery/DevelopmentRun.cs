using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A development cycle over one milestone. The first development Job creates the
/// integration branch, refreshes it from the base branch, and runs in solo mode until the
/// runner finds the fix queue empty, then fans out the next WorkItems across parallel Jobs.
/// </summary>
public sealed class DevelopmentRun : AggregateRoot<DevelopmentRunId>, IProjectScoped
{
    private DevelopmentRun() { }

    public ProjectId ProjectId { get; private init; }
    public MilestoneId MilestoneId { get; private init; }
    public string BaseBranch { get; private init; } = null!;
    public string IntegrationBranch { get; private init; } = null!;
    /// <summary>
    /// Status and Stage move independently: Pause and Resume change only Status, and the Begin*
    /// methods change only Stage, so a paused run keeps its pipeline position.
    /// </summary>
    public RunStatus Status { get; private set; }
    public RunStage Stage { get; private set; }
    /// <summary>The stage the run was in before <see cref="FlagForHuman"/>; null while not flagged.
    /// <see cref="ResumeFromFlag"/> reactivates the run back into this stage.</summary>
    public RunStage? FlaggedFrom { get; private set; }
    /// <summary>Why the run was flagged for human decision; null when not flagged, or flagged with no reason.</summary>
    public string? FlagReason { get; private set; }
    /// <summary>
    /// Counts ReturnToDevelopment calls from 0, so two QA send-backs leave it at 2. This type never
    /// caps it.
    /// </summary>
    public int QaRound { get; private set; }
    public string StartedByExternalId { get; private init; } = null!;
    public DateTimeOffset CreatedAt { get; private init; }
    public DateTimeOffset? CompletedAt { get; private set; }
    /// <summary>Repository path where the pinned worker is attached for interactive development.
    /// Empty until the runner creates the run's repository workspace.</summary>
    public string LocalCheckoutPath { get; private set; } = string.Empty;
    /// <summary>Encrypted clone remote with a run-scoped token. Empty until the runner secures the remote.</summary>
    public string LocalCredentialUrl { get; private set; } = string.Empty;
    /// <summary>Control-plane token id for <see cref="LocalCredentialUrl"/>; empty when none is active.</summary>
    public string LocalCredentialTokenId { get; private set; } = string.Empty;
    /// <summary>
    /// Cleared to null together with the URL and token id in ClearLocalCredential.
    /// </summary>
    public DateTimeOffset? LocalCredentialExpiresAt { get; private set; }
    /// <summary>The concrete commit CODON merged SHA-for-SHA at RunCompletion; null until the run completes.</summary>
    public string? MergedCommitSha { get; private set; }
    /// <summary>The base branch's commit before the merge — the pre-merge revert point; null until
    /// the merge outcome is recorded.</summary>
    public string? BaseShaBeforeMerge { get; private set; }
    /// <summary>The integration branch's tip at RunCompletion (pre-merge); null until the merge outcome is recorded.</summary>
    public string? MergedIntegrationSha { get; private set; }
    /// <summary>The docs phase's outcome — "Succeeded" or "Failed" (the run still
    /// completes, with the failure surfaced); null while the docs stage has not run.</summary>
    public string? DocsOutcome { get; private set; }
    /// <summary>The pages the docs phase touched (create/update/delete), capped at
    /// <see cref="DocsTouchedPageCap"/>; null while the docs stage has not recorded a Succeeded outcome.</summary>
    public IReadOnlyList<DocsTouchedPage>? DocsTouchedPages { get; private set; }
    /// <summary>Why the docs phase failed — trimmed, capped to 500 chars; null
    /// unless <see cref="DocsOutcome"/> is "Failed".</summary>
    public string? DocsFailureReason { get; private set; }
    /// <summary>The most touched pages a run's docs outcome records.</summary>
    public const int DocsTouchedPageCap = 20;
    /// <summary><see cref="DocsFailureReason"/>' length ceiling.</summary>
    public const int DocsFailureReasonLength = 500;

    /// <summary>
    /// Planning, Running and Paused count as live. RolledBack counts as finished, which is why
    /// BeginRollback has to test for it separately.
    /// </summary>
    public bool IsFinished => Status is RunStatus.Completed or RunStatus.Failed or RunStatus.Cancelled or RunStatus.RolledBack;

    /// <summary>
    /// A new run starts with Status Planning but already at Stage Developing; MarkRunning moves the
    /// Status on.
    /// </summary>
    public static DevelopmentRun Create(ProjectId projectId, MilestoneId milestoneId, string baseBranch, string integrationBranch, string startedByExternalId) => new()
    {
        Id = DevelopmentRunId.New(),
        ProjectId = projectId,
        MilestoneId = milestoneId,
        BaseBranch = Guard.NotBlank(baseBranch, nameof(baseBranch)),
        IntegrationBranch = Guard.NotBlank(integrationBranch, nameof(integrationBranch)),
        StartedByExternalId = Guard.NotBlank(startedByExternalId, nameof(startedByExternalId)),
        Status = RunStatus.Planning,
        Stage = RunStage.Developing,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>Bind the pinned worker's cloned repository after the first implementation cycle starts.</summary>
    public void BindLocalRuntime(string checkoutPath)
    {
        LocalCheckoutPath = Guard.NotBlank(checkoutPath, nameof(checkoutPath));
    }

    public void SetLocalCredential(string protectedUrl, string tokenId, DateTimeOffset? expiresAt)
    {
        LocalCredentialUrl = Guard.NotBlank(protectedUrl, nameof(protectedUrl));
        LocalCredentialTokenId = Guard.NotBlank(tokenId, nameof(tokenId));
        LocalCredentialExpiresAt = expiresAt;
    }

    public void ClearLocalCredential()
    {
        // Reset to empty rather than null, which keeps the "empty when none is active" contract
        // the properties state.
        LocalCredentialUrl = string.Empty;
        LocalCredentialTokenId = string.Empty;
        LocalCredentialExpiresAt = null;
    }

    public void MarkRunning() => Status = RunStatus.Running;

    /// <summary>The develop toggle's off half: the runner stops assigning fresh implementation work
    /// once its in-flight slice finishes. Only a running run pauses — a finished run has nothing in
    /// flight, so pausing one would be a silent no-op masquerading as acted-on state.</summary>
    public void Pause()
    {
        if (Status != RunStatus.Running)
            throw new DomainException($"Only a running run can be paused; this run is {Status}.");
        Status = RunStatus.Paused;
    }

    /// <summary>The develop toggle's back half: the runner resumes assigning fresh implementation
    /// work — the pause-control test (<c>JobAssignment.ControlHeld</c>) simply stops holding.</summary>
    public void Resume()
    {
        if (Status != RunStatus.Paused)
            throw new DomainException($"Only a paused run can be resumed; this run is {Status}.");
        Status = RunStatus.Running;
    }

    /// <summary>Development finished → QA round one.</summary>
    public void BeginQa()
    {
        if (Stage != RunStage.Developing)
            throw new DomainException($"A run can only enter QA from development; this run is {Stage}.");
        Stage = RunStage.Qa;
    }

    /// <summary>QA found blockers → DebugAgent triage.</summary>
    public void BeginTriage()
    {
        if (Stage != RunStage.Qa)
            throw new DomainException($"A run can only enter triage from QA; this run is {Stage}.");
        Stage = RunStage.Triage;
    }

    /// <summary>Enter the docs stage. Unlike the other "begin"
    /// guards this accepts two source stages: QA or triage.</summary>
    public void BeginDocs()
    {
        if (Stage is not (RunStage.Qa or RunStage.Triage))
            throw new DomainException($"A run can only enter the docs stage from QA or triage; this run is {Stage}.");
        Stage = RunStage.Docs;
    }

    /// <summary>QA-clean milestone → human checkpoint before merge.</summary>
    public void MarkReadyToMerge()
    {
        if (Stage is not (RunStage.Developing or RunStage.Qa or RunStage.Triage or RunStage.Docs))
            throw new DomainException($"A run can only become ready to merge from development, QA, triage or docs; this run is {Stage}.");
        Stage = RunStage.ReadyToMerge;
    }

    /// <summary>Human initiated final merge → RunCompletion.</summary>
    public void BeginMerge()
    {
        if (Stage != RunStage.ReadyToMerge)
            throw new DomainException($"A run can only begin merging when it is ready to merge; this run is {Stage}.");
        Stage = RunStage.Merging;
    }

    /// <summary>The runner merges the integration branch into the milestone's base branch
    /// itself (SHA for SHA — no PR group), so it records the proven commit SHAs here.
    /// Recorded once — the first recorded commit SHA wins, so the runner retrying a merge
    /// never overwrites it.</summary>
    public void RecordMergeOutcome(string mergedCommitSha, string baseShaBeforeMerge, string mergedIntegrationSha)
    {
        // The early return comes before the guards, so once a merge is recorded a retry with
        // different or even blank SHAs is ignored.
        if (MergedCommitSha is not null)
            return;
        MergedCommitSha = Guard.NotBlank(mergedCommitSha, nameof(mergedCommitSha));
        BaseShaBeforeMerge = Guard.NotBlank(baseShaBeforeMerge, nameof(baseShaBeforeMerge));
        MergedIntegrationSha = Guard.NotBlank(mergedIntegrationSha, nameof(mergedIntegrationSha));
    }

    /// <summary>Record the docs phase's outcome. On success,
    /// <paramref name="touchedPages"/> is capped to the first <see cref="DocsTouchedPageCap"/>;
    /// on failure the caller's reason is trimmed, stored as null when empty, and may be at most
    /// <see cref="DocsFailureReasonLength"/> chars.
    /// Recorded once — like <see cref="RecordMergeOutcome"/>, the first recorded outcome wins.</summary>
    public void RecordDocsOutcome(bool succeeded, IReadOnlyList<DocsTouchedPage>? touchedPages, string? failureReason)
    {
        if (DocsOutcome is not null)
            return;
        if (succeeded)
        {
            DocsOutcome = "Succeeded";
            // An empty or null input records an empty list, never null, so a Succeeded outcome
            // always has a list. For example, 25 pages in keeps the first 20.
            DocsTouchedPages = (touchedPages ?? []).Take(DocsTouchedPageCap).ToList();
            return;
        }
        var reason = failureReason?.Trim();
        // The length is checked after trimming, so surrounding whitespace does not count toward
        // the 500-char ceiling.
        Guard.MaximumLength(reason, nameof(failureReason), DocsFailureReasonLength);
        DocsOutcome = "Failed";
        // A blank or whitespace-only reason still records Failed, just without a reason.
        DocsFailureReason = string.IsNullOrEmpty(reason) ? null : reason;
    }

    /// <summary>
    /// QA found problems that need another development pass: back to development for another round.
    /// The caller MUST <see cref="FlagForHuman"/> as well when it returns once too often — QA round
    /// counting is the caller's role.
    /// </summary>
    public void ReturnToDevelopment()
    {
        // There is no stage guard, and every call counts a round, so this is the only place
        // QaRound grows.
        QaRound++;
        Stage = RunStage.Developing;
    }

    /// <summary>An automatic corrective loop can carry no further — flag for a human. The reason
    /// says _why_ the stage flagged, and stays on the run while it is flagged.
    /// Idempotent: a run that is already awaiting a human decision is left as it is (no
    /// re-flag, no reason overwrite) — two callers deciding from the same stale snapshot
    /// must not race each other into a flap.</summary>
    public void FlagForHuman(string? reason = null)
    {
        // The early return also means FlaggedFrom can never be AwaitingHuman, so ResumeFromFlag
        // cannot trip Reactivate's second guard.
        if (Stage == RunStage.AwaitingHuman)
            return;
        FlaggedFrom = Stage;
        FlagReason = reason;
        Stage = RunStage.AwaitingHuman;
    }

    /// <summary>The shared reactivation: a flagged run goes back to the given
    /// non-flagged stage and the flag state is cleared.</summary>
    public void Reactivate(RunStage stage)
    {
        if (Stage != RunStage.AwaitingHuman)
            throw new DomainException($"Only a flagged run can be reactivated; this run is {Stage}.");
        // Reactivating into AwaitingHuman would leave a flagged run with its FlaggedFrom and
        // reason already cleared.
        if (stage == RunStage.AwaitingHuman)
            throw new DomainException("A run cannot be reactivated into the awaiting-human stage.");
        Stage = stage;
        FlaggedFrom = null;
        FlagReason = null;
    }

    /// <summary>The runner's auto-resume: a flagged run goes back to its pre-flag
    /// stage (development when none was recorded). The caller owns the
    /// blocking-flag-is-settled check.</summary>
    public void ResumeFromFlag() => Reactivate(FlaggedFrom ?? RunStage.Developing);

    public void Complete()
    {
        Status = RunStatus.Completed;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>A finished run's milestone merge was reverted
    /// (<see cref="Delivery.JobKind.MilestoneRevert"/>), and the run archives as <see cref="RunStatus.RolledBack"/>.
    /// Guarded both ways: only a finished run that is not already rolled back reverts, and only one
    /// that recorded a merge outcome (<see cref="MergedCommitSha"/>) has anything to revert.</summary>
    public void BeginRollback()
    {
        // This runs before the IsFinished test because RolledBack itself counts as finished and
        // would otherwise pass the next guard.
        if (Status == RunStatus.RolledBack)
            throw new DomainException("This run is already RolledBack; its milestone merge cannot be rolled back again.");
        if (!IsFinished)
            throw new DomainException($"Only a finished run can be rolled back; this run is {Status}. Cancel it instead.");
        // Failed and Cancelled runs also pass this guard when they recorded a merge SHA.
        if (MergedCommitSha is null)
            throw new DomainException("This run recorded no merge outcome, so its milestone merge cannot be rolled back.");
        Status = RunStatus.RolledBack;
    }

    public void Fail()
    {
        Status = RunStatus.Failed;
        CompletedAt = DateTimeOffset.UtcNow;
    }

    /// <summary>A no-op on an already-finished run (IsFinished): cancelling a finished
    /// run would rewrite its recorded outcome and CompletedAt.</summary>
    public void Cancel()
    {
        // A Planning, Running or Paused run is not finished, so it does get cancelled and stamped.
        if (IsFinished) return;
        Status = RunStatus.Cancelled;
        CompletedAt = DateTimeOffset.UtcNow;
    }
}
