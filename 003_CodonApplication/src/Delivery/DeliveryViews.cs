/*
 * Turns delivery domain records into contract views for clients. BuildAsync loads a run's jobs,
 * the project's work-item titles, the milestone, any rollback record and the jobs with pending
 * approvals, then passes them to Build. Build decides the executor, gives each job a title and a
 * waiting reason, and assembles the DevelopmentRunView. Waiting reasons appear only while the
 * run's status is RetryScheduled or RateLimited. The remaining ToView overloads map events,
 * approvals and review entries one to one.
 */
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Assistant;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Application.Delivery;

/// <summary>Maps domain records to their contract views.</summary>
internal static class DeliveryViews
{
    public static async Task<DevelopmentRunView> BuildAsync(
        DevelopmentRun run, IJobRepository jobs, IWorkItemRepository workItems, IMilestoneRepository milestones,
        IRunRollbackRepository rollbacks, IJobApprovalRepository approvals,
        IReadOnlyCollection<WorkerPresence> presences, ProjectSettings? settings, DateTimeOffset now,
        string? currentUserId, IJobWaitReasons waits, IUserDirectory users, CancellationToken cancellationToken)
    {
        var runJobs = await jobs.ListByRunAsync(run.Id, cancellationToken);
        // Titles cover every work item in the project, so any job whose work item is missing from
        // this map later shows as "(unknown)".
        var titles = (await workItems.ListByProjectAsync(run.ProjectId, cancellationToken)).ToDictionary(item => item.Id, item => item.Title);
        var milestone = await milestones.GetAsync(run.MilestoneId, cancellationToken);
        var rollback = await rollbacks.GetByRunAsync(run.Id, cancellationToken);
        // Only this run's job ids are checked; the returned set later marks each JobView whose
        // approval is still pending.
        var approvalPending = await approvals.FindPendingJobIdsAsync(
            runJobs.Select(job => job.Id).ToHashSet(), cancellationToken);
        return Build(run, runJobs, titles, milestone?.Title, presences, settings, now, currentUserId, waits,
            await RollbackViewAsync(rollback, users, cancellationToken), approvalPending);
    }

    public static DevelopmentRunView Build(
        DevelopmentRun run, IReadOnlyList<Job> runJobs,
        IReadOnlyDictionary<WorkItemId, string> titles, string? milestoneTitle,
        IReadOnlyCollection<WorkerPresence> presences, ProjectSettings? settings, DateTimeOffset now,
        string? currentUserId, IJobWaitReasons waits,
        RollbackRecordView? rollbackView = null, IReadOnlySet<JobId>? approvalPending = null)
    {
        // Missing project settings count as neither desktop environment nor browser automation
        // being available.
        var executor = ExecutorRouting.DecideExecutor(
            run, presences, settings?.DesktopEnvironment ?? false, settings?.BrowserAutomation ?? false, now);

        // Jobs tied to a work item take that item's title; jobs without one get a fixed title from
        // their kind via JobTitle.
        var jobViews = runJobs.Select(job => ToView(
            job,
            job.WorkItemId is { } workItemId ? titles.GetValueOrDefault(workItemId, "(unknown)") : JobTitle(job.Kind),
            JobWaiting(run, job, waits),
            approvalPending?.Contains(job.Id) == true)).ToArray();

        // The executor counts as online when it is Native or the run has no local checkout path.
        return new DevelopmentRunView(
            run.Id.Value, run.MilestoneId.Value, milestoneTitle ?? string.Empty, run.BaseBranch, run.IntegrationBranch,
            LocalCheckoutPath(run, currentUserId), executor.ToString(),
            ExecutorOnline: executor == RunExecutorKind.Native || run.LocalCheckoutPath.Length == 0,
            run.Status.ToString(),
            run.Stage.ToString(),
            run.FlagReason,
            run.CreatedAt,
            jobViews,
            RunWaiting(run, waits),
            MergeOutcome(run),
            rollbackView,
            DocsPassOutcome(run));
    }

    /// <summary>
    /// A merge outcome exists only once a merged commit sha is recorded; the other two shas pass
    /// through as they are.
    /// </summary>
    private static MergeOutcome? MergeOutcome(DevelopmentRun run) => run.MergedCommitSha is null
        ? null
        : new MergeOutcome(run.MergedCommitSha, run.BaseShaBeforeMerge, run.MergedIntegrationSha);

    /// <summary>
    /// Success means the stored outcome is exactly "Succeeded"; any other text counts as failure,
    /// and null touched pages become an empty list.
    /// </summary>
    private static DocsPassOutcome? DocsPassOutcome(DevelopmentRun run) => run.DocsOutcome is null
        ? null
        : new DocsPassOutcome(run.DocsOutcome == "Succeeded", run.DocsTouchedPages ?? [], run.DocsFailureReason);

    internal static async Task<RollbackRecordView?> RollbackViewAsync(
        RunRollbackRecord? rollback, IUserDirectory users, CancellationToken cancellationToken)
    {
        if (rollback is null) return null;
        // The view carries both the raw external id and a resolved display name.
        var name = await ActorNameAsync(users, rollback.ActorExternalId, cancellationToken);
        return new RollbackRecordView(rollback.ActorExternalId, name, rollback.Reason, rollback.RequestedAt,
            rollback.MergeCommitSha, rollback.RevertCommitSha, rollback.Outcome.ToString(), rollback.FailureDetail);
    }

    /// <summary>Resolve a user's display name, falling back to the external id when not found.</summary>
    private static async Task<string> ActorNameAsync(IUserDirectory users, string externalId, CancellationToken cancellationToken)
    {
        // Any lookup failure other than cancellation falls back to the external id, so one missing
        // user cannot fail the whole run view, while cancellation still propagates.
        try { return (await users.GetAsync(externalId, cancellationToken)).Name; }
        catch (Exception ex) when (ex is not OperationCanceledException) { return externalId; }
    }

    private static WaitingReason? RunWaiting(DevelopmentRun run, IJobWaitReasons waits)
    {
        // This check runs before the generic one, so a RetryScheduled run in the approval stage
        // shows as awaiting a human with its flag reason rather than a retry reason.
        if (run.Stage == RunStage.AwaitingApproval && run.Status == RunStatus.RetryScheduled)
            return WaitingReasons.AwaitingHuman(run.ProjectId.Value, run.FlagReason);
        return run.Status is RunStatus.RetryScheduled or RunStatus.RateLimited
            ? waits.RunReason(run.Id)
            : null;
    }

    private static WaitingReason? JobWaiting(DevelopmentRun run, Job job, IJobWaitReasons waits)
    {
        // Jobs show no waiting reason unless the whole run is retrying or rate limited.
        if (run.Status is not (RunStatus.RetryScheduled or RunStatus.RateLimited)) return null;
        // A job in Waiting status is reported as needing review instead of asking the wait-reason
        // source.
        if (job.Status == JobStatus.Waiting)
            return WaitingReasons.NeedsReview(run.ProjectId.Value, run.Id.Value, job.Id.Value);
        return waits.JobReason(run.Id, job.Id.Value);
    }

    /// <summary>Trims the local checkout path to its basename for non-initiators, leaving the initiator's copy intact.</summary>
    private static string? LocalCheckoutPath(DevelopmentRun run, string? currentUserId)
    {
        // Empty paths and the starter's own view are returned untouched.
        if (run.LocalCheckoutPath.Length == 0 || string.Equals(run.StartedByExternalId, currentUserId, StringComparison.Ordinal))
            return run.LocalCheckoutPath;
        // Trailing separators are dropped before the basename is taken, so "/home/a/repo/" becomes
        // "/home/a/repo" and then "repo"; a path with no separator is returned whole.
        var path = run.LocalCheckoutPath.TrimEnd('/', '\\');
        var separator = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
        return separator < 0 ? path : path[(separator + 1)..];
    }

    /// <summary>
    /// Any kind not listed, including new ones, falls back to "Milestone merge".
    /// </summary>
    public static string JobTitle(JobKind kind) => kind switch
    {
        JobKind.MilestoneRevert => "Milestone revert",
        JobKind.SecurityReview => "Security review",
        JobKind.ApplicationTesting => "Application testing",
        JobKind.Docs => "Docs pass",
        _ => "Milestone merge"
    };

    public static JobView ToView(Job job, string workItemTitle, WaitingReason? waiting, bool approvalPending = false) => new(
        job.Id.Value,
        job.WorkItemId?.Value,
        workItemTitle,
        job.Kind.ToString(),
        job.Status.ToString(),
        job.Order,
        job.Branch,
        job.TokensUsed,
        job.Phase.ToString(),
        job.ReviewRound,
        job.Attempts,
        waiting,
        job.LlmModel,
        job.LlmModelOverride,
        approvalPending);

    public static JobEventView ToView(JobEvent item) =>
        new(item.Id, item.Seq, item.Kind, item.Text, item.Data, item.CreatedAt);

    public static JobApprovalView ToView(JobApproval item) =>
        new(item.Id.Value, item.RequestId, item.Kind.ToString().ToLowerInvariant(), item.Description, item.Detail,
            item.Status.ToString(), item.DecidedBy, item.DecidedAt, item.CreatedAt);

    public static ReviewEntryView ToView(JobReviewEntry item) => new(item.Round, item.Author.ToString(), item.Kind.ToString(),
        item.File, item.StartLine, item.EndLine, item.Text, item.PostedByExternalId, item.CreatedAt);
}
