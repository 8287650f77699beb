using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A unit of delivery work and the orchestrator's queue entry: implement one
/// WorkItem in isolation, or prove a finished milestone whole with a QA or debug pass.
/// </summary>
public sealed class Job : AggregateRoot<JobId>, IProjectScoped
{
    private Job() { }

    public ProjectId ProjectId { get; private init; }
    public DevelopmentRunId RunId { get; private init; }
    /// <summary>Null for milestone-scope jobs (merge, revert, QA, fix and docs passes).</summary>
    public WorkItemId? WorkItemId { get; private init; }
    public JobKind Kind { get; private init; }
    /// <summary>Implementing → Reviewing on a successful code/fix pass (one job, both halves).</summary>
    public JobPhase Phase { get; private set; }
    /// <summary>Review round: 0 on the first attempt, incremented on each
    /// "request changes" — bounds the implement/review loop.</summary>
    public int ReviewRound { get; private set; }
    public int Order { get; private init; }
    /// <summary>Execution branch — one per item (feat/&lt;id&gt;-&lt;title&gt;), cut from the integration branch.</summary>
    public string? Branch { get; private set; }
    public WorkerNodeId? AssignedWorkerId { get; private set; }
    /// <summary>The short-lived per-job LLM proxy credential; cleared when the job is requeued or finishes.</summary>
    public string? LlmTokenHash { get; private set; }
    /// <summary>The concrete LLM model ref the assigned worker runs this job on. Null until the
    /// coordinator attaches one at claim.</summary>
    public string? LlmModel { get; private set; }
    /// <summary>A model pin for this job that survives requeues. Null means no pin.</summary>
    public string? LlmModelOverride { get; private set; }
    public JobStatus Status { get; private set; }
    public DateTimeOffset CreatedAt { get; private init; }
    public DateTimeOffset? CompletedAt { get; private set; }
    /// <summary>
    /// It grows only through RecordTokens. Requeue, Interrupt and Retry never reset it.
    /// </summary>
    public long TokensUsed { get; private set; }
    /// <summary>The review-phase slice of TokensUsed.</summary>
    public long TokensUsedReviewing { get; private set; }
    /// <summary>How many times this Job has failed and the runner has retried it. The cap keeps a
    /// genuinely broken one (a missing prerequisite) from being retried forever.</summary>
    public int Attempts { get; private set; }
    /// <summary>
    /// Set when a worker restart put this job back to Pending while it was implementing. The job is
    /// otherwise fresh — it will re-run through the same implement → review → approval path — but
    /// RunOutcomeRecorder reads this flag to mark the next recorded outcome's
    /// LostDueToInfrastructure, so a job lost to a runner/worker restart is not counted as an AI
    /// failure. Cleared when the job advances to review.
    /// </summary>
    public bool WasInterrupted { get; private set; }

    /// <summary>True for a WorkItem job in its review phase.</summary>
    public bool IsReviewing => WorkItemId is not null && Phase == JobPhase.Reviewing;

    public static Job Create(ProjectId projectId, DevelopmentRunId runId, WorkItemId workItemId, JobKind kind, int order) => new()
    {
        Id = JobId.New(),
        ProjectId = projectId,
        RunId = runId,
        WorkItemId = workItemId,
        Kind = kind,
        Order = Guard.NotNegative(order, nameof(order)),
        Status = JobStatus.Pending,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    public static Job CreateMilestoneMerge(ProjectId projectId, DevelopmentRunId runId, int order) => new()
    {
        Id = JobId.New(),
        ProjectId = projectId,
        RunId = runId,
        WorkItemId = null,
        Kind = JobKind.MilestoneMerge,
        Phase = JobPhase.Merging,
        Order = Guard.NotNegative(order, nameof(order)),
        Status = JobStatus.Pending,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// The job that reverts a completed milestone merge (<see cref="Delivery.JobKind.MilestoneRevert"/>).
    /// Starts Pending with the Merging phase so the coordinator can assign it like any other job.
    /// </summary>
    public static Job CreateMilestoneRevert(ProjectId projectId, DevelopmentRunId runId, int order) => new()
    {
        Id = JobId.New(),
        ProjectId = projectId,
        RunId = runId,
        WorkItemId = null,
        Kind = JobKind.MilestoneRevert,
        Phase = JobPhase.Merging,
        Order = Guard.NotNegative(order, nameof(order)),
        Status = JobStatus.Pending,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// A milestone-scope pass: <see cref="JobKind.MilestoneQa"/> for the read-only reviewer or
    /// <see cref="JobKind.MilestoneFix"/> for a targeted repair. Starts Pending with the
    /// <see cref="JobPhase.Reviewing"/> phase, because these jobs are merge-only — there is no
    /// implementation branch of their own: QA reviews the milestone's integration branch, and a
    /// repair merges onto it.
    /// </summary>
    public static Job CreateQa(ProjectId projectId, DevelopmentRunId runId, JobKind kind, int order) => new()
    {
        Id = JobId.New(),
        ProjectId = projectId,
        RunId = runId,
        WorkItemId = null,
        Kind = kind,
        Phase = JobPhase.Reviewing,
        Order = Guard.NotNegative(order, nameof(order)),
        Status = JobStatus.Pending,
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// A documentation pass (<see cref="JobKind.Docs"/>). It starts directly in
    /// <see cref="JobStatus.Running"/> (no Pending window for the coordinator to assign), with the
    /// LLM token and model passed in by the runner; the orchestrator rotates them with
    /// <see cref="ReissueLlmToken"/>.
    /// </summary>
    public static Job CreateDocs(ProjectId projectId, DevelopmentRunId runId, int order, string llmTokenHash, string llmModel) => new()
    {
        Id = JobId.New(),
        ProjectId = projectId,
        RunId = runId,
        WorkItemId = null,
        Kind = JobKind.Docs,
        Order = Guard.NotNegative(order, nameof(order)),
        Status = JobStatus.Running,
        LlmTokenHash = Guard.NotBlank(llmTokenHash, nameof(llmTokenHash)),
        LlmModel = Guard.NotBlank(llmModel, nameof(llmModel)),
        CreatedAt = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// Rotate the docs runner's rolling LLM token while it is still running.
    /// </summary>
    public void ReissueLlmToken(string tokenHash, string llmModel)
    {
        // Docs jobs are created Running, so this guard holds for them from creation until they
        // complete.
        if (Status != JobStatus.Running)
            throw new DomainException($"An LLM token can only be reissued on a running job; this job is {Status}.");
        LlmTokenHash = Guard.NotBlank(tokenHash, nameof(tokenHash));
        LlmModel = Guard.NotBlank(llmModel, nameof(llmModel));
    }

    /// <summary>The coordinator hands the job to a worker node.</summary>
    public void Assign(WorkerNodeId workerId, string branch)
    {
        if (Status != JobStatus.Pending)
            throw new DomainException($"Only a pending job can be assigned; this job is {Status}.");
        AssignedWorkerId = workerId;
        // A claim after a requeue overwrites the branch the requeue left in place.
        Branch = Guard.NotBlank(branch, nameof(branch));
        Status = JobStatus.Assigned;
    }

    /// <summary>The coordinator mints a proxy token just before claim, bound to this job.</summary>
    public void SetLlmToken(string tokenHash)
    {
        // Requeue, Interrupt and Retry all drop the token, so it has to be minted again after
        // every new Assign.
        if (Status != JobStatus.Assigned)
            throw new DomainException($"An LLM token can only be attached to an assigned job; this job is {Status}.");
        LlmTokenHash = Guard.NotBlank(tokenHash, nameof(tokenHash));
    }

    /// <summary>The coordinator attaches the worker's model ref just before claim.</summary>
    public void SetLlmModel(string model)
    {
        if (Status != JobStatus.Assigned)
            throw new DomainException($"An LLM model can only be attached to an assigned job; this job is {Status}.");
        LlmModel = Guard.NotBlank(model, nameof(model));
    }

    /// <summary>Pin this job to an exact model. Refused once the job has finished.</summary>
    public void SetLlmModelOverride(string model)
    {
        EnsureModelOverrideSettable();
        LlmModelOverride = Guard.NotBlank(model, nameof(model));
    }

    /// <summary>Clear the pin: the step goes back to the worker's current default on its next
    /// claim. Same guard.</summary>
    public void ClearLlmModelOverride()
    {
        EnsureModelOverrideSettable();
        LlmModelOverride = null;
    }

    /// <summary>True while the job may use the LLM proxy: it is assigned or running.</summary>
    public bool CanUseProxy => Status is JobStatus.Assigned or JobStatus.Running;

    private void EnsureModelOverrideSettable()
    {
        // Failed is not in this list, so a failed job awaiting Retry can still be re-pinned.
        // NeedsReview is refused even though IsFinished does not count it as finished.
        if (Status is JobStatus.Succeeded or JobStatus.NoChanges or JobStatus.NeedsReview or JobStatus.Cancelled)
            throw new DomainException($"This job has finished as {Status}; its model override can no longer be changed.");
    }

    /// <summary>The worker's runtime actually started.</summary>
    public void MarkRunning()
    {
        // Accepting Running as well makes a repeated start report harmless.
        if (Status is not (JobStatus.Assigned or JobStatus.Running))
            throw new DomainException($"Only an assigned job can start running; this job is {Status}.");
        Status = JobStatus.Running;
    }

    /// <summary>
    /// Send a job back to the queue: clears the assignment, the LLM proxy token and the
    /// model — the next claim mints a fresh token — so the same Job is picked up again,
    /// possibly on another worker. No-op on a job that is neither assigned nor running.
    /// Unlike <see cref="Interrupt"/>, a requeue does not mark the job interrupted.
    /// </summary>
    public void Requeue()
    {
        // Phase, Branch, ReviewRound, Attempts and the model override all survive, so the next
        // claim resumes the same step of the same job.
        if (Status is JobStatus.Assigned or JobStatus.Running)
        {
            Status = JobStatus.Pending;
            AssignedWorkerId = null;
            LlmTokenHash = null;
            LlmModel = null;
        }
    }

    /// <summary>
    /// Put a job back to Pending after a worker restart, recording that its infrastructure —
    /// not the AI — lost it. The job goes back to the queue with the phase it died in, and
    /// WasInterrupted is set when it died implementing. A job that is neither assigned nor
    /// running is left untouched (the same no-op contract Requeue keeps).
    /// </summary>
    public void Interrupt()
    {
        if (Status is JobStatus.Assigned or JobStatus.Running)
        {
            Status = JobStatus.Pending;
            AssignedWorkerId = null;
            LlmTokenHash = null;
            LlmModel = null;
            // This is assigned on every interrupt. A job that dies while reviewing or merging
            // turns the flag off, even if an earlier interrupt had set it.
            WasInterrupted = Phase == JobPhase.Implementing;
        }
    }

    /// <summary>The agent finished cleanly and its work is committed on the branch.</summary>
    public void Succeed() => Complete(JobStatus.Succeeded);

    /// <summary>The agent failed (transcript preserved; fix-forward on the integration branch).</summary>
    public void Fail()
    {
        // Complete runs first, so an already-finished job throws before Attempts is counted.
        Complete(JobStatus.Failed);
        Attempts++;
    }

    /// <summary>
    /// Put a failed job back on the queue for another attempt. The assignment and the
    /// spent LLM proxy token are cleared, exactly as for a requeued or interrupted job — the next
    /// claim mints a fresh one. Attempts keeps counting, so the runner's retry cap still applies.
    /// </summary>
    public void Retry()
    {
        if (Status != JobStatus.Failed)
            throw new DomainException($"Only a failed job can be retried; this job is {Status}.");
        // Phase, Branch, ReviewRound, Attempts and WasInterrupted are kept, so the retry resumes
        // the phase it failed in.
        Status = JobStatus.Pending;
        CompletedAt = null;
        AssignedWorkerId = null;
        LlmTokenHash = null;
        LlmModel = null;
    }

    /// <summary>
    /// The agent finished the planning half but the run must stop at a human decision point.
    /// Distinct from Failed so a plan cycle the human can simply approve
    /// isn't recorded as a failure.
    /// </summary>
    public void NeedsReview() => Complete(JobStatus.NeedsReview);

    /// <summary>
    /// Hand an implementing job's finished branch on to code review. The branch stays on the
    /// same job, which goes back to the queue for the review pass.
    /// </summary>
    public void AdvanceToReview()
    {
        if (Phase != JobPhase.Implementing)
            throw new DomainException($"Only an implementing job can advance to review; this job is {Phase}.");
        Phase = JobPhase.Reviewing;
        // It is cleared here because Requeue leaves the flag alone; otherwise the review pass
        // would be reported as an infrastructure loss.
        WasInterrupted = false;
        // Requeue acts only on an assigned or running job. From any other status the phase still
        // moves, but the status stays as it was.
        Requeue();
    }

    /// <summary>
    /// The reviewer wants changes: back to the implementation portion for
    /// another round, counting the round. The runner flags the run once the loop
    /// has gone on too long — the counting is the runner's role.
    /// </summary>
    public void RequestChanges()
    {
        if (Phase != JobPhase.Reviewing)
            throw new DomainException($"Only a reviewing job can request changes; this job is {Phase}.");
        Phase = JobPhase.Implementing;
        // The first change request makes ReviewRound 1.
        ReviewRound++;
        Requeue();
    }

    /// <summary>
    /// A job whose code passed review moves on to merge and goes back to the queue for the merge pass.
    /// </summary>
    public void AdvanceToMerge()
    {
        if (Phase != JobPhase.Reviewing)
            throw new DomainException($"Only a reviewing job can advance to merge; this job is {Phase}.");
        Phase = JobPhase.Merging;
        Requeue();
    }

    /// <summary>A finished job's outcome is recorded. Finished jobs are terminal.</summary>
    public bool IsFinished => Status is JobStatus.Succeeded or JobStatus.NoChanges or JobStatus.Failed
        or JobStatus.Cancelled;

    /// <summary>True for a job whose agent completed its task cleanly — with changes or without.</summary>
    public bool IsSuccess => Status is JobStatus.Succeeded or JobStatus.NoChanges;

    /// <summary>
    /// The agent finished its task but its work is a no-op — it judged the item already
    /// implemented, or repaired nothing. Distinct from cancellation.
    /// </summary>
    public void NoChanges() => Complete(JobStatus.NoChanges);

    public void Cancel() => Complete(JobStatus.Cancelled);

    /// <summary>
    /// Adds runtime-reported token usage to the job, and — while the job is
    /// in its review phase — to the review-phase total.
    /// </summary>
    internal void RecordTokens(long tokens)
    {
        var n = Guard.NotNegative(tokens, nameof(tokens));
        TokensUsed += n;
        // The phase is read when tokens are recorded, so usage reported after AdvanceToReview
        // lands in the review total. Milestone jobs have no WorkItemId and never add to it, even
        // in the Reviewing phase.
        if (IsReviewing)
            TokensUsedReviewing += n;
    }

    private void Complete(JobStatus status)
    {
        if (IsFinished)
            throw new DomainException($"This job has already finished as {Status}; it cannot become {status}.");
        Status = status;
        CompletedAt = DateTimeOffset.UtcNow;
        // Only the proxy token is cleared. The worker, model and branch stay on the finished job.
        LlmTokenHash = null;
    }
}
