/*
 * Runs one assigned job from start to finish and reports a single final status for it. It picks an
 * execution mode and a workspace, which is either a directory under WorkspaceRoot named by the job
 * id or the bound local checkout. It then sends the job down one of six paths by phase: merge,
 * revert, review, security, test or development. Git work runs as git child processes through
 * ProcessRunner, each bounded by CommandTimeout, and remote output passes through Secrets.Redact
 * before it is reported. Agent paths build a tool list, a definition and a prompt, then stream the
 * agent's events into reporter segments through PumpAsync. The finally block disposes the
 * local-checkout guard before the backend is cleaned up and the job is untracked, and only after
 * that is the outcome reported.
 */
using System.Text;
using Codon.Agents;
using Codon.Worker.Contracts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Codon.Worker;

public sealed partial class JobRunner(IOptions<WorkerOptions> options, IAgentRunner agentRunner, ILogger<JobRunner> logger, HostAccess hostAccess, ResourceLedger ledger)
{
    /// <summary>
    /// Each primary-constructor parameter is held in a field. Options are read through Value
    /// wherever a git call needs WorkspaceRoot, JobImage or CommandTimeout.
    /// </summary>
    private readonly IOptions<WorkerOptions> _options = options;
    private readonly IAgentRunner _agentRunner = agentRunner;
    private readonly ILogger<JobRunner> _logger = logger;
    private readonly HostAccess _hostAccess = hostAccess;
    private readonly ResourceLedger _ledger = ledger;

    /// <summary>
    /// Runs the job and does not let a job failure escape. Every failure or cancellation inside the
    /// try becomes a JobOutcome, and the outcome is reported only after cleanup has finished.
    /// </summary>
    public async Task RunAsync(AssignJob job, JobReporter reporter, CancellationToken cancellationToken)
    {
        var options = _options.Value;
        // The mode comes from the job together with the worker options. The Native check below
        // depends on it.
        var mode = ExecutionBackend.Resolve(job, options);
        // The bound checkout is used only when three things hold: the mode is Native, the phase is
        // not merge, and LocalCheckoutPath is not blank. Example: Native mode with phase "review"
        // and path "/src/app" works in /src/app. The same job in any other mode works in
        // WorkspaceRoot/JobId. A merge always gets a fresh clone under WorkspaceRoot.
        var useLocalCheckout = mode == ExecutionMode.Native && !IsMergePhase(job) && !string.IsNullOrWhiteSpace(job.LocalCheckoutPath);
        var workspace = useLocalCheckout ? job.LocalCheckoutPath! : Path.Combine(options.WorkspaceRoot, job.JobId);
        // The backend gets the job id, a name of "codon-job-" plus the id, the chosen workspace
        // and a copy of the job's variables.
        IExecutionBackend backend = ExecutionBackend.Create(mode, job.JobId, "codon-job-" + job.JobId, workspace, options, Env(job), _hostAccess, _ledger);
        // TrackJob comes before the try. Its paired UntrackJob is in the finally, so the ledger
        // entry is removed on every path that reaches the finally.
        _ledger.TrackJob(job.JobId);
        // This stays null unless PrepareLocalCheckoutAsync runs. The finally disposes it only when
        // it was set.
        LocalCheckoutGuard? localCheckout = null;
        JobOutcome outcome;
        try
        {
            try
            {
                await reporter.StatusAsync("Running", null, cancellationToken);
                await reporter.EventAsync("log", "Starting job for work item: " + job.WorkItemTitle, cancellationToken);

                // A worker-owned workspace is purged and recreated empty. The bound checkout is
                // never purged here, and the cleanup below also preserves it.
                if (!useLocalCheckout)
                {
                    await this.ResetWorkspaceAsync(workspace, cancellationToken);
                }
                else if (CanRunAgent(job) && !IsRevertPhase(job))
                {
                    localCheckout = await this.PrepareLocalCheckoutAsync(job, workspace, reporter, cancellationToken);
                }

                // Merge and revert produce their own outcomes. They do their own cloning, so the
                // clone and PrepareAsync below are skipped for them.
                if (IsMergePhase(job))
                {
                    outcome = await this.RunMergeAsync(job, workspace, backend, reporter, cancellationToken);
                }
                else if (IsRevertPhase(job))
                {
                    outcome = await this.RunRevertAsync(job, workspace, backend, reporter, cancellationToken);
                }
                else
                {
                    // A local checkout counts as cloned and CloneAsync is not called. CloneAsync
                    // returns false only when there is no repository URL, and it throws when the
                    // clone itself fails.
                    var cloned = useLocalCheckout || await this.CloneAsync(job, workspace, reporter, cancellationToken);
                    // The backend is prepared before any agent runs. A non-blank result is passed
                    // to every agent path, where it makes the agent log that it runs on the
                    // fallback image.
                    var sandboxError = await backend.PrepareAsync(job, reporter, cancellationToken);

                    // Both conditions are needed: a repository must be present and CanRunAgent
                    // must hold. Otherwise the job only probes the workspace and still succeeds.
                    if (cloned && CanRunAgent(job))
                    {
                        if (IsReviewPhase(job))
                        {
                            await this.RunReviewAsync(job, workspace, backend, reporter, sandboxError, cancellationToken);
                            // Review, security and test succeed whenever their agent run returns
                            // without throwing. What the agents find is not part of the outcome.
                            outcome = new JobOutcome("Succeeded", "Review complete.");
                        }
                        else if (IsSecurityPhase(job))
                        {
                            await this.RunSecurityReviewAsync(job, workspace, backend, reporter, sandboxError, cancellationToken);
                            outcome = new JobOutcome("Succeeded", "Security review complete.");
                        }
                        else if (IsTestPhase(job))
                        {
                            await this.RunAppTestAsync(job, workspace, backend, reporter, sandboxError, cancellationToken);
                            outcome = new JobOutcome("Succeeded", "Application testing complete.");
                        }
                        else
                        {
                            // Development is the only agent path that returns its own outcome. It
                            // also gets the guard, so a successful push can mark the branch as
                            // pushed.
                            outcome = await this.RunDevelopmentAsync(job, workspace, backend, reporter, sandboxError, localCheckout, cancellationToken);
                        }
                    }
                    else
                    {
                        // With no agent to run, the probe only shows the workspace contents and
                        // current branch in the terminal stream.
                        await this.ProbeAsync(backend, reporter, cancellationToken);
                        await reporter.EventAsync("log", "No repository or LLM endpoint was provided; workspace prepared only.", cancellationToken);
                        outcome = new JobOutcome("Succeeded", "Workspace prepared; agent skipped.");
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                outcome = new JobOutcome("Cancelled", "Job cancelled.");
            }
            catch (Exception exception)
            {
                this.LogJobFailed(exception, job.JobId);
                // This goes through SafeEventAsync with no token, so a reporter that is already
                // failing cannot throw over the outcome being built.
                await SafeEventAsync(reporter, "error", exception.GetType().Name + ": " + exception.Message);
                outcome = new JobOutcome("Failed", exception.Message);
            }
        }
        finally
        {
            // The guard is disposed first, so the checkout is back on its original ref before the
            // backend cleanup runs.
            if (localCheckout is not null)
            {
                await localCheckout.DisposeAsync();
            }
            // Passing preserveWorkspace for a local checkout keeps the backend from deleting the
            // user's repository. Cleanup errors are swallowed so that UntrackJob still runs.
            await SafeCleanupAsync(backend, preserveWorkspace: useLocalCheckout);
            _ledger.UntrackJob(job.JobId);
        }

        // The final status is sent after cleanup and without the job token. A cancelled job can
        // therefore still report Cancelled, and any reporter error is swallowed.
        await SafeStatusAsync(reporter, outcome.Status, outcome.Detail, outcome.MergeOutcome);
    }

    /// <summary>
    /// An agent needs all three values to be non-blank: the LLM base URL, the token and the job
    /// branch. If any one is blank, the agent paths are skipped.
    /// </summary>
    private static bool CanRunAgent(AssignJob job) =>
        !string.IsNullOrWhiteSpace(job.LlmBaseUrl) && !string.IsNullOrWhiteSpace(job.LlmToken) && !string.IsNullOrWhiteSpace(job.JobBranch);

    /// <summary>
    /// Phase checks ignore case, so "Review" and "REVIEW" both match. A null or unknown phase
    /// matches none of them and ends on the development path in RunAsync.
    /// </summary>
    private static bool IsReviewPhase(AssignJob job) => string.Equals(job.Phase, "review", StringComparison.OrdinalIgnoreCase);

    private static bool IsSecurityPhase(AssignJob job) => string.Equals(job.Phase, "security", StringComparison.OrdinalIgnoreCase);

    private static bool IsTestPhase(AssignJob job) => string.Equals(job.Phase, "test", StringComparison.OrdinalIgnoreCase);

    private static bool IsMergePhase(AssignJob job) => string.Equals(job.Phase, "merge", StringComparison.OrdinalIgnoreCase);

    private static bool IsRevertPhase(AssignJob job) => string.Equals(job.Phase, "revert", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Merges the job branch into the base branch in a fresh clone and pushes the result. Conflicts
    /// are handed to the merge agent when one can run. A push rejected because the base branch
    /// moved is retried up to MaxMergePushAttempts times. The returned outcome is Succeeded,
    /// NeedsReview or Failed, while clone and fetch failures throw.
    /// </summary>
    private async Task<JobOutcome> RunMergeAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        CancellationToken cancellationToken)
    {
        // All three values are needed: the clone URL, the job branch (the merge source) and the
        // base branch (the merge target and push destination).
        if (string.IsNullOrWhiteSpace(job.RepoCloneUrl) || string.IsNullOrWhiteSpace(job.JobBranch) || string.IsNullOrWhiteSpace(job.BaseBranch))
        {
            return new JobOutcome("Failed", "Merge needs a repository, a job branch and an integration branch.");
        }

        await reporter.EventAsync("log", $"Merging {job.JobBranch} into {job.BaseBranch}…", cancellationToken);
        // Clones the base branch and fetches the job branch into MergeJobRef. This throws on
        // failure, and RunAsync turns that into Failed.
        await this.CloneForMergeAsync(job, workspace, reporter, cancellationToken);
        // The commit identity is set before merging, so the merge commit and any agent commit
        // carry the job's name and email or their fallbacks.
        await this.ConfigureIdentityAsync(job, workspace, cancellationToken);

        // baseRef is the base tip before the merge. FinalizeMergeAsync checks against it, and
        // ReadMergeOutcomeAsync records it. If rev-parse fails it is empty.
        var baseRefResult = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        var baseRef = baseRefResult.Ok ? baseRefResult.Output.Trim() : string.Empty;

        string? sandboxError = null;
        var attempt = 1;
        while (true)
        {
            // Each pass of the loop merges MergeJobRef onto the current HEAD. After a rejected
            // push, HEAD has been reset to the moved remote tip.
            var direct = await this.TryDirectMergeAsync(job, workspace, reporter, cancellationToken);
            if (!direct)
            {
                await reporter.EventAsync("log", "The merge has conflicts; starting the merge agent to resolve them.", cancellationToken);
                // Without an agent the merge in progress is aborted, so the clone is not left
                // mid-merge, and the job asks for manual resolution.
                if (!CanRunAgent(job))
                {
                    await this.AbortMergeAsync(workspace, cancellationToken);
                    return new JobOutcome("NeedsReview", "Merge conflicts need manual resolution; no agent is available.");
                }

                // The backend is prepared lazily, only once a conflict needs the agent. Because of
                // ??=, a non-null error from an earlier attempt is kept rather than prepared
                // again.
                sandboxError ??= await backend.PrepareAsync(job, reporter, cancellationToken);
                var tools = new MergeTools(workspace, backend, job.RepoCloneUrl, _options.Value, reporter);
                await this.RunMergeAgentAsync(job, workspace, backend, reporter, tools, sandboxError, cancellationToken);
                // The merge is accepted only when no conflicts remain, the tree is clean and HEAD
                // contains both the job branch and baseRef.
                var finalized = await this.FinalizeMergeAsync(workspace, tools, baseRef, reporter, cancellationToken);
                if (!finalized)
                {
                    await this.AbortMergeAsync(workspace, cancellationToken);
                    return new JobOutcome("NeedsReview", "The merge agent could not fully resolve the conflicts; a manual merge is needed.");
                }
            }

            // Notes are reconciled before the push. A true result lets the push carry the notes
            // ref; false pushes the branch without it.
            var notesIncoming = await this.ReconcileNotesAsync(job, workspace, reporter, cancellationToken);
            var push = await this.PushBranchAsync(job, workspace, job.BaseBranch, notesIncoming, reporter, cancellationToken);
            await reporter.EventAsync("terminal", Secrets.Redact(push.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
            if (push.Ok)
            {
                // A merge outcome is read only for jobs whose merge advances the base branch.
                // Otherwise it stays null in the Succeeded outcome.
                var mergeOutcome = job.MergeAdvancesBaseBranch
                    ? await this.ReadMergeOutcomeAsync(workspace, baseRef, reporter, cancellationToken)
                    : null;
                if (job.MergeAdvancesBaseBranch)
                {
                    // This happens after a successful push. The bound checkout is fast-forwarded
                    // to the merged base, and any failure becomes a log message.
                    await this.SyncBoundCheckoutAsync(job, reporter, cancellationToken);
                }

                return new JobOutcome("Succeeded", $"Merged {job.JobBranch} into {job.BaseBranch}.", mergeOutcome);
            }

            // After a rejected push the remote base is fetched. A null tip means the fetch failed
            // or the tip had not moved, so the rejection was not a race and the merge fails.
            // Example: attempts 1 and 2 are rejected with a moved tip and retried; a rejection on
            // attempt 3 returns Failed, so there are at most three pushes.
            var movedTip = await this.FetchMovedBaseTipAsync(job, workspace, baseRef, reporter, cancellationToken);
            if (movedTip is null || attempt >= MaxMergePushAttempts)
            {
                return new JobOutcome("Failed", "Pushing the merged integration branch failed.");
            }

            // The hard reset throws away this attempt's merge commit and lands on the moved tip.
            // The next pass then merges the job branch onto it again.
            var reset = await ProcessRunner.RunAsync("git", ["-C", workspace, "reset", "--hard", movedTip], cancellationToken, _options.Value.CommandTimeout);
            if (!reset.Ok)
            {
                return new JobOutcome("Failed", "Pushing the merged integration branch failed.");
            }

            await reporter.EventAsync("log", $"The {job.BaseBranch} branch moved while the merge was in flight; re-merging {job.JobBranch} and retrying the push (attempt {attempt + 1} of {MaxMergePushAttempts}).", cancellationToken);
            // baseRef follows the new tip, so the ancestry check and the recorded
            // BaseShaBeforeMerge refer to the base this attempt actually merged into.
            baseRef = movedTip;
            attempt++;
        }
    }

    /// <summary>
    /// Checks whether a bound checkout can take a revert. It returns a refusal message, or null
    /// when the checkout is clean, is on the base branch, has no commits the remote lacks, and has
    /// fetched notes. A failing status read is refused as well, rather than assumed clean.
    /// </summary>
    private async Task<string?> PrepareLocalCheckoutForRevertAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var dirty = await ProcessRunner.RunAsync("git", ["-C", workspace, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
        if (!dirty.Ok)
        {
            return "Reading the local checkout's status failed; the revert cannot start safely.";
        }

        if (!string.IsNullOrWhiteSpace(dirty.Output))
        {
            // GitStatus formats the porcelain entries so the message lists the files that block
            // the revert.
            return "The local checkout has uncommitted changes; commit or stash them before the revert:\n" + GitStatus.FormatDirtyEntries(dirty.Output);
        }

        var current = await this.CurrentBranchAsync(workspace, cancellationToken);
        // CurrentBranchAsync returns null for a detached HEAD, and the revert refuses that case
        // because the base branch must be checked out.
        if (current is null)
        {
            return "The local checkout is in a detached HEAD state; check out " + job.BaseBranch + " before the revert.";
        }
        if (current != job.BaseBranch)
        {
            return $"The local checkout is on '{current}', not {job.BaseBranch}; check out {job.BaseBranch} before the revert.";
        }

        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        // The remote base branch is fetched into FETCH_HEAD, and the ancestry check below compares
        // against it.
        var fetch = await ProcessRunner.RunAsync("git", ["-C", workspace, "fetch", remote.Url, job.BaseBranch], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
        if (!fetch.Ok)
        {
            return "Fetching the remote " + job.BaseBranch + " failed, so the revert cannot start safely: " + Secrets.Redact(Trim(fetch.Output), job.RepoCloneUrl, "<remote>");
        }

        // merge-base --is-ancestor exits 0 when HEAD is reachable from FETCH_HEAD, meaning the
        // checkout is equal to or behind the remote. Any other exit, including an error, is
        // treated as local commits the remote lacks.
        var behind = await ProcessRunner.RunAsync("git", ["-C", workspace, "merge-base", "--is-ancestor", "HEAD", "FETCH_HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (!behind.Ok)
        {
            return "The local checkout's " + job.BaseBranch + " has commits the remote does not have; push or discard them before the revert, so unpushed work is never lost.";
        }

        await this.FetchNotesAsync(workspace, remote, job, reporter, cancellationToken);
        return null;
    }

    /// <summary>
    /// Clones the base branch for a revert into the worker's workspace. The clone has no --depth,
    /// so the full history is there for the merge-commit checks. A failed clone throws.
    /// </summary>
    private async Task CloneForRevertAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        var clone = await reporter.WhileWorkingAsync("Cloning " + job.BaseBranch, token => ProcessRunner.RunAsync(
            "git",
            ["clone", "--branch", job.BaseBranch, remote.Url, workspace],
            token,
            _options.Value.CommandTimeout,
            environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(clone.Output, job.RepoCloneUrl, "<repo-url>"), cancellationToken);
        if (!clone.Ok)
        {
            throw new InvalidOperationException("Cloning the base branch failed.");
        }

        await ProcessRunner.RunAsync("git", ["-C", workspace, "remote", "set-url", "origin", remote.Url], cancellationToken, _options.Value.CommandTimeout);
        await this.FetchNotesAsync(workspace, remote, job, reporter, cancellationToken);
    }

    /// <summary>
    /// Returns a refusal message when the recorded merge commit cannot be reverted safely, or null
    /// when it can. Every refusal leaves the base branch untouched.
    /// </summary>
    private async Task<string?> RefuseIfNotRevertibleAsync(AssignJob job, string workspace, CancellationToken cancellationToken)
    {
        var sha = job.MergeSha;
        // The ^{commit} suffix makes rev-parse accept MergeSha only if it names a commit object in
        // this clone.
        var exists = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--verify", "--quiet", sha + "^{commit}"], cancellationToken, _options.Value.CommandTimeout);
        if (!exists.Ok)
        {
            return "The recorded merge commit " + MergeAgent.Short(sha) + " is not in the repository, so the revert is refused; the base branch is untouched.";
        }

        var parents = await ProcessRunner.RunAsync("git", ["-C", workspace, "log", "-1", "--format=%P", sha], cancellationToken, _options.Value.CommandTimeout);
        // %P lists the parent hashes separated by spaces. Exactly two are required, so an ordinary
        // commit with one parent and a merge with three or more are both refused.
        if (!parents.Ok || parents.Output.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).Length != 2)
        {
            return "The recorded merge commit " + MergeAgent.Short(sha) + " is not a merge commit, so the revert is refused; the base branch is untouched.";
        }

        // The merge commit must still be reachable from the base branch HEAD. A commit that only
        // exists on some other line is refused.
        var onMainline = await ProcessRunner.RunAsync("git", ["-C", workspace, "merge-base", "--is-ancestor", sha, "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (!onMainline.Ok)
        {
            return $"The recorded merge commit {MergeAgent.Short(sha)} is no longer on {job.BaseBranch}, so the revert is refused; the base branch is untouched.";
        }

        // Lists the files the merge changed relative to its first parent, the base side before the
        // merge. If the diff fails, the list is empty.
        var files = await ProcessRunner.RunAsync("git", ["-C", workspace, "diff", "--name-only", sha + "^1", sha], cancellationToken, _options.Value.CommandTimeout);
        var mergedFiles = files.Ok ? files.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries) : [];
        if (mergedFiles.Length > 0)
        {
            // diff --quiet exits 0 when HEAD's copies of those files match the pre-merge versions.
            // That means the merge's changes are already gone and the revert is refused. Example:
            // the merge changed a.cs and b.cs, and both files at HEAD equal the versions at sha^1,
            // so the job refuses. An empty file list skips this check.
            var diff = new List<string> { "-C", workspace, "diff", "--quiet", sha + "^1", "HEAD", "--" };
            diff.AddRange(mergedFiles);
            var applied = await ProcessRunner.RunAsync("git", diff, cancellationToken, _options.Value.CommandTimeout);
            if (applied.Ok)
            {
                return "The milestone's changes are no longer on " + job.BaseBranch + "; the merge has already been reverted, so a second revert is refused and the base branch is untouched.";
            }
        }

        return null;
    }

    /// <summary>
    /// Runs the merge agent in revert mode. It gets the merge tools, writable file tools and the
    /// report tool when enabled, and a prompt built from the job, MergeSha and any sandbox error.
    /// </summary>
    private async Task RunRevertAgentAsync(AssignJob job, string workspace, IExecutionBackend backend, JobReporter reporter, MergeTools tools, string? sandboxError, CancellationToken cancellationToken)
    {
        var functions = AgentTools.Assemble(WithReportTool(WithFiles(tools.ToFunctions(), backend, workspace, false, reporter), job, "Merge agent", reporter));
        var definition = MergeAgent.CreateRevertDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, MergeAgent.CreateRevertPrompt(job, job.MergeSha, sandboxError));
        await reporter.EventAsync("log", "Merge agent starting…", cancellationToken);
        await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
    }

    /// <summary>
    /// Accepts a revert only when no conflicted paths remain, the tree is clean and HEAD differs
    /// from the pre-revert tip. A revert the agent staged but did not commit is committed first,
    /// and a note is written for that commit.
    /// </summary>
    private async Task<bool> FinalizeRevertAsync(string workspace, MergeTools tools, string baseRef, JobReporter reporter, CancellationToken cancellationToken)
    {
        var unresolved = await ProcessRunner.RunAsync("git", ["-C", workspace, "diff", "--name-only", "--diff-filter=U"], cancellationToken, _options.Value.CommandTimeout);
        if (!string.IsNullOrWhiteSpace(unresolved.Output))
        {
            return false;
        }

        // REVERT_HEAD exists while a revert is still in progress. Committing with --no-edit keeps
        // the message git prepared for it.
        var revertHead = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--verify", "--quiet", "REVERT_HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (revertHead.Ok)
        {
            var commit = await ProcessRunner.RunAsync("git", ["-C", workspace, "commit", "--no-edit"], cancellationToken, _options.Value.CommandTimeout);
            await reporter.EventAsync("terminal", Trim(commit.Output), cancellationToken);
            if (!commit.Ok)
            {
                return false;
            }

            await tools.WriteMergeCommitNoteAsync(null, cancellationToken);
        }

        var status = await ProcessRunner.RunAsync("git", ["-C", workspace, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
        if (!string.IsNullOrWhiteSpace(status.Output))
        {
            await reporter.EventAsync("log", "The revert left uncommitted changes; the resolution is incomplete.", cancellationToken);
            return false;
        }

        var after = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        // If HEAD cannot be read, or it still equals baseRef, nothing was reverted. Either way the
        // revert is rejected.
        if (!after.Ok || after.Output.Trim() == baseRef)
        {
            await reporter.EventAsync("log", "The revert left the base branch tip unchanged; the milestone's merge was not undone.", cancellationToken);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Tries to put the checkout back where it was before the revert and reports whether that
    /// worked. git revert --abort is tried first. If no revert is in progress, or the abort fails,
    /// it falls back to a hard reset to baseRef. That fallback is impossible when baseRef is blank.
    /// </summary>
    private async Task<bool> DiscardRevertAsync(string workspace, string? baseRef, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (await this.RevertInProgressAsync(workspace, cancellationToken))
        {
            var abort = await ProcessRunner.RunAsync("git", ["-C", workspace, "revert", "--abort"], cancellationToken, _options.Value.CommandTimeout);
            if (abort.Ok)
            {
                return true;
            }

            await reporter.EventAsync("log", "Aborting the in-flight revert failed: " + Trim(abort.Output) + "; resetting to the pre-revert tip instead.", cancellationToken);
        }

        if (string.IsNullOrWhiteSpace(baseRef))
        {
            await reporter.EventAsync("log", "The local checkout could not be restored to its pre-revert state; the in-flight revert may still be present.", cancellationToken);
            return false;
        }

        var reset = await ProcessRunner.RunAsync("git", ["-C", workspace, "reset", "--hard", baseRef], cancellationToken, _options.Value.CommandTimeout);
        if (!reset.Ok)
        {
            await reporter.EventAsync("log", "The local checkout could not be restored to its pre-revert state: " + Trim(reset.Output), cancellationToken);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Produces text to append to a message. It is empty when the checkout was restored, and a
    /// sentence about the incomplete restore when it was not.
    /// </summary>
    private static string RestorationCaveat(bool restored) => restored ? string.Empty : " The local checkout could not be fully restored.";

    /// <summary>
    /// A revert is in progress exactly when REVERT_HEAD resolves.
    /// </summary>
    private async Task<bool> RevertInProgressAsync(string workspace, CancellationToken cancellationToken)
    {
        var revertHead = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--verify", "--quiet", "REVERT_HEAD"], cancellationToken, _options.Value.CommandTimeout);
        return revertHead.Ok;
    }

    /// <summary>
    /// Describes what is left unresolved. Conflicted paths come back comma-joined; for example
    /// "a.cs\nb.cs\n" becomes "a.cs, b.cs". A clean tree gives "none", and any other leftover
    /// changes give a fixed phrase.
    /// </summary>
    private async Task<string> UnresolvedTextAsync(string workspace, CancellationToken cancellationToken)
    {
        var unresolved = await ProcessRunner.RunAsync("git", ["-C", workspace, "diff", "--name-only", "--diff-filter=U"], cancellationToken, _options.Value.CommandTimeout);
        if (!string.IsNullOrWhiteSpace(unresolved.Output))
        {
            return string.Join(", ", unresolved.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        }

        var unstaged = await ProcessRunner.RunAsync("git", ["-C", workspace, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
        return string.IsNullOrWhiteSpace(unstaged.Output) ? "none" : "uncommitted changes left behind";
    }

    /// <summary>
    /// Records the three commits of a pushed merge: HEAD as the merged commit, the base tip before
    /// the merge, and the tip of the fetched job branch. It returns null after logging when either
    /// rev-parse fails or the base sha is blank, for example because the initial rev-parse of HEAD
    /// failed.
    /// </summary>
    private async Task<MergeOutcome?> ReadMergeOutcomeAsync(string workspace, string baseShaBeforeMerge, JobReporter reporter, CancellationToken cancellationToken)
    {
        var merged = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        var job = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", MergeJobRef], cancellationToken, _options.Value.CommandTimeout);
        if (!merged.Ok || !job.Ok || string.IsNullOrWhiteSpace(baseShaBeforeMerge))
        {
            await reporter.EventAsync("log", "The merge succeeded, but the commits it left on the base branch could not be read; no merge outcome was recorded.", cancellationToken);
            return null;
        }

        return new MergeOutcome
        {
            MergedSha = merged.Output.Trim(),
            BaseShaBeforeMerge = baseShaBeforeMerge,
            MergedIntegrationSha = job.Output.Trim(),
        };
    }

    /// <summary>
    /// Returns the remote base tip when it differs from baseRef, which tells the caller the push
    /// was rejected because the branch moved. It returns null when the fetch fails, when FETCH_HEAD
    /// cannot be read, or when the tip equals baseRef.
    /// </summary>
    private async Task<string?> FetchMovedBaseTipAsync(AssignJob job, string workspace, string baseRef, JobReporter reporter, CancellationToken cancellationToken)
    {
        var movedRemote = GitRemote.FromUrl(job.RepoCloneUrl);
        var fetch = await reporter.WhileWorkingAsync("Fetching " + job.BaseBranch + " after the push was rejected", token => ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, "fetch", movedRemote.Url, job.BaseBranch],
            token,
            _options.Value.CommandTimeout,
            environment: movedRemote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(fetch.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!fetch.Ok)
        {
            return null;
        }

        var head = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "FETCH_HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (!head.Ok)
        {
            return null;
        }

        var movedTip = head.Output.Trim();
        return string.Equals(movedTip, baseRef, StringComparison.Ordinal) ? null : movedTip;
    }

    /// <summary>
    /// Brings the user's bound checkout up to the merged base branch without disturbing local work.
    /// Every failure becomes a log event telling the user to pull by hand. Only cancellation and
    /// OutOfMemoryException propagate.
    /// </summary>
    private async Task SyncBoundCheckoutAsync(AssignJob job, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(job.LocalCheckoutPath))
        {
            return;
        }

        var checkout = job.LocalCheckoutPath;
        try
        {
            var remote = GitRemote.FromUrl(job.RepoCloneUrl);
            // The base branch is fetched into FETCH_HEAD, and every check below compares against
            // it.
            var fetch = await ProcessRunner.RunAsync("git", ["-C", checkout, "fetch", remote.Url, job.BaseBranch], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
            if (!fetch.Ok)
            {
                await reporter.EventAsync("log", $"The bound checkout in {checkout} is still behind {job.BaseBranch}; updating it failed. Run 'git pull' in it when convenient to see the error.", cancellationToken);
                return;
            }

            var branch = await this.CurrentBranchAsync(checkout, cancellationToken);
            // Only a named branch other than BaseBranch takes the ref-only route, which leaves
            // that branch's working tree alone. Being on the base branch, or on a detached HEAD,
            // continues below.
            if (branch is not null && branch != job.BaseBranch)
            {
                await this.FastForwardBoundBranchAsync(job, checkout, branch, remote, reporter, cancellationToken);
                return;
            }

            var dirty = await ProcessRunner.RunAsync("git", ["-C", checkout, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
            if (!string.IsNullOrWhiteSpace(dirty.Output))
            {
                await reporter.EventAsync("log", $"The bound checkout is on {job.BaseBranch} with uncommitted changes; run 'git pull' in it once they are committed or stashed.", cancellationToken);
                return;
            }

            // A checkout with local commits the remote lacks is left alone, because a fast-forward
            // could not include them.
            var behind = await ProcessRunner.RunAsync("git", ["-C", checkout, "merge-base", "--is-ancestor", "HEAD", "FETCH_HEAD"], cancellationToken, _options.Value.CommandTimeout);
            if (!behind.Ok)
            {
                await reporter.EventAsync("log", $"The bound checkout's {job.BaseBranch} has local commits that are not on the remote; run 'git pull' in it to reconcile them with the merged work.", cancellationToken);
                return;
            }

            // HEAD is read before and after the fast-forward only to decide whether to log an
            // update. --ff-only never creates a merge commit in the user's checkout.
            var before = await ProcessRunner.RunAsync("git", ["-C", checkout, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
            var fastForward = await ProcessRunner.RunAsync("git", ["-C", checkout, "merge", "--ff-only", "FETCH_HEAD"], cancellationToken, _options.Value.CommandTimeout);
            if (!fastForward.Ok)
            {
                await reporter.EventAsync("log", $"The bound checkout in {checkout} could not be updated to the merged {job.BaseBranch}; run 'git pull' in it.", cancellationToken);
                return;
            }

            var after = await ProcessRunner.RunAsync("git", ["-C", checkout, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
            if (after.Ok && after.Output.Trim() != before.Output.Trim())
            {
                await reporter.EventAsync("log", $"Updated the bound checkout in {checkout} to the merged {job.BaseBranch}.", cancellationToken);
            }

            await this.FetchNotesAsync(checkout, remote, job, reporter, cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not OutOfMemoryException)
        {
            await SafeEventAsync(reporter, "log", "Updating the bound checkout after the merge failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Moves the local base branch ref to the merged tip while another branch stays checked out.
    /// The refspec has no leading +, so git updates the ref only by fast-forward and refuses
    /// otherwise.
    /// </summary>
    private async Task FastForwardBoundBranchAsync(AssignJob job, string checkout, string branch, GitRemote remote, JobReporter reporter, CancellationToken cancellationToken)
    {
        var before = await ProcessRunner.RunAsync("git", ["-C", checkout, "rev-parse", "--verify", "--quiet", "refs/heads/" + job.BaseBranch], cancellationToken, _options.Value.CommandTimeout);
        var update = await ProcessRunner.RunAsync("git", ["-C", checkout, "fetch", remote.Url, job.BaseBranch + ":refs/heads/" + job.BaseBranch], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
        if (!update.Ok)
        {
            await reporter.EventAsync("log", $"The bound checkout is on {branch} and its {job.BaseBranch} branch could not be fast-forwarded to the merged tip; run 'git pull' in it when you return to {job.BaseBranch}.", cancellationToken);
            return;
        }

        var after = await ProcessRunner.RunAsync("git", ["-C", checkout, "rev-parse", "refs/heads/" + job.BaseBranch], cancellationToken, _options.Value.CommandTimeout);
        // The update is logged when the base branch did not exist before, or when its tip moved.
        if (!before.Ok || after.Output.Trim() != before.Output.Trim())
        {
            await reporter.EventAsync("log", $"Updated the bound checkout's {job.BaseBranch} branch to the merged tip; its working tree stays on {branch}.", cancellationToken);
        }

        await this.FetchNotesAsync(checkout, remote, job, reporter, cancellationToken);
    }

    /// <summary>
    /// Sets up the merge clone. The base branch is cloned with full history, and the job branch is
    /// fetched into MergeJobRef. Either failure throws InvalidOperationException, which RunAsync
    /// reports as Failed.
    /// </summary>
    private async Task CloneForMergeAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        var clone = await reporter.WhileWorkingAsync("Cloning integration branch " + job.BaseBranch, token => ProcessRunner.RunAsync(
            "git",
            ["clone", "--branch", job.BaseBranch, remote.Url, workspace],
            token,
            _options.Value.CommandTimeout,
            environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(clone.Output, job.RepoCloneUrl, "<repo-url>"), cancellationToken);
        if (!clone.Ok)
        {
            throw new InvalidOperationException("Cloning the integration branch failed.");
        }

        var fetch = await reporter.WhileWorkingAsync("Fetching job branch " + job.JobBranch, token => ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, "fetch", remote.Url, job.JobBranch + ":" + MergeJobRef],
            token,
            _options.Value.CommandTimeout,
            environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(fetch.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!fetch.Ok)
        {
            throw new InvalidOperationException("Fetching the job branch failed.");
        }

        await ProcessRunner.RunAsync("git", ["-C", workspace, "remote", "set-url", "origin", remote.Url], cancellationToken, _options.Value.CommandTimeout);
        await this.FetchNotesAsync(workspace, remote, job, reporter, cancellationToken);
    }

    /// <summary>
    /// Attempts a merge with no agent involved. --no-ff always creates a merge commit, even when a
    /// fast-forward would do, so HEAD's first parent is the base tip. A false result leaves the
    /// conflicted merge in progress for the agent.
    /// </summary>
    private async Task<bool> TryDirectMergeAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var merge = await ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, "merge", "--no-ff", "-m", "Merge " + job.JobBranch + " into " + job.BaseBranch, MergeJobRef],
            cancellationToken,
            _options.Value.CommandTimeout);
        await reporter.EventAsync("terminal", Trim(merge.Output), cancellationToken);
        return merge.Ok;
    }

    private async Task RunMergeAgentAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        MergeTools tools,
        string? sandboxError,
        CancellationToken cancellationToken)
    {
        var functions = AgentTools.Assemble(WithReportTool(WithFiles(tools.ToFunctions(), backend, workspace, false, reporter), job, "Merge agent", reporter));
        var definition = MergeAgent.CreateDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, MergeAgent.CreatePrompt(job, sandboxError));
        await reporter.EventAsync("log", "Merge agent starting…", cancellationToken);
        await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
    }

    /// <summary>
    /// Accepts an agent's conflict resolution only after five checks. No conflicted paths may
    /// remain. An uncommitted resolution is committed and a note is written for it. The tree must
    /// be clean. HEAD must contain the job branch, and HEAD must contain baseRef.
    /// </summary>
    private async Task<bool> FinalizeMergeAsync(string workspace, MergeTools tools, string baseRef, JobReporter reporter, CancellationToken cancellationToken)
    {
        var unresolved = await ProcessRunner.RunAsync("git", ["-C", workspace, "diff", "--name-only", "--diff-filter=U"], cancellationToken, _options.Value.CommandTimeout);
        if (!string.IsNullOrWhiteSpace(unresolved.Output))
        {
            return false;
        }

        // MERGE_HEAD still resolves when the agent resolved the conflicts without committing.
        // --no-edit keeps the merge message prepared by TryDirectMergeAsync.
        var mergeHead = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--verify", "--quiet", "MERGE_HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (mergeHead.Ok)
        {
            var commit = await ProcessRunner.RunAsync("git", ["-C", workspace, "commit", "--no-edit"], cancellationToken, _options.Value.CommandTimeout);
            await reporter.EventAsync("terminal", Trim(commit.Output), cancellationToken);
            if (!commit.Ok)
            {
                return false;
            }

            await tools.WriteMergeCommitNoteAsync(null, cancellationToken);
        }

        var status = await ProcessRunner.RunAsync("git", ["-C", workspace, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
        if (!string.IsNullOrWhiteSpace(status.Output))
        {
            await reporter.EventAsync("log", "The merge left uncommitted changes; the resolution is incomplete.", cancellationToken);
            return false;
        }

        // Both ancestry checks reject a result that is not a true merge. Example: if the agent
        // reset HEAD to the job branch, baseRef is no longer an ancestor and the merge is
        // rejected.
        if (!await this.ContainsAsync(workspace, MergeJobRef, cancellationToken))
        {
            await reporter.EventAsync("log", "The merge result does not include the merged branch's commits; it was overwritten rather than merged.", cancellationToken);
            return false;
        }

        // baseRef is empty when the initial rev-parse failed. This check then asks git about an
        // empty reference and reads its result as it comes back.
        if (!await this.ContainsAsync(workspace, baseRef, cancellationToken))
        {
            await reporter.EventAsync("log", "The merge result dropped the target branch's commits; it was overwritten rather than merged.", cancellationToken);
            return false;
        }

        return true;
    }

    /// <summary>
    /// True when reference is reachable from HEAD; merge-base --is-ancestor exits 0 in that case.
    /// </summary>
    private async Task<bool> ContainsAsync(string workspace, string reference, CancellationToken cancellationToken)
    {
        var contains = await ProcessRunner.RunAsync("git", ["-C", workspace, "merge-base", "--is-ancestor", reference, "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        return contains.Ok;
    }

    /// <summary>
    /// Callers ignore the result, since aborting is a best-effort cleanup before they return
    /// NeedsReview.
    /// </summary>
    private Task<ProcessResult> AbortMergeAsync(string workspace, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync("git", ["-C", workspace, "merge", "--abort"], cancellationToken, _options.Value.CommandTimeout);

    /// <summary>
    /// Pushes a branch, plus the notes ref when carryNotes is set, using refspecs from CodonNotes.
    /// A non-null notesPush alongside a successful branch push means the notes push failed on its
    /// own; this is only logged. Only the branch push result is returned.
    /// </summary>
    private async Task<ProcessResult> PushBranchAsync(AssignJob job, string workspace, string branch, bool carryNotes, JobReporter reporter, CancellationToken cancellationToken)
    {
        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        var refspecs = await CodonNotes.PushRefSpecsAsync(workspace, branch, carryNotes, _options.Value.CommandTimeout, cancellationToken);
        var (push, notesPush) = await CodonNotes.PushAsync(workspace, remote, refspecs, _options.Value.CommandTimeout, cancellationToken);
        if (push.Ok && notesPush is not null)
        {
            await reporter.EventAsync("log", "Pushing the notes ref failed, so the merged branch was pushed without it: " + Secrets.Redact(notesPush.Value.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        }

        return push;
    }

    /// <summary>
    /// Returns whether the notes ref may be pushed. It is true when there are no local notes, when
    /// the remote has no notes ref, or when the remote notes merged in cleanly. It is false when
    /// the fetch or the notes merge fails.
    /// </summary>
    private async Task<bool> ReconcileNotesAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (!await CodonNotes.ExistsAsync(workspace, _options.Value.CommandTimeout, cancellationToken))
        {
            return true;
        }

        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        // The leading + force-updates the temporary incoming ref, so an old copy from an earlier
        // fetch never blocks this one.
        var fetch = await ProcessRunner.RunAsync("git", ["-C", workspace, "fetch", remote.Url, "+refs/notes/codon:refs/codon/notes-incoming"], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
        if (!fetch.Ok)
        {
            if (CodonNotes.IsMissingRemoteRef(fetch.Output))
            {
                return true;
            }

            await reporter.EventAsync("log", "Fetching the remote notes ref failed; the merge's notes will not be pushed: " + Secrets.Redact(fetch.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
            return false;
        }

        var merge = await CodonNotes.MergeIncomingAsync(workspace, "refs/codon/notes-incoming", _options.Value.CommandTimeout, cancellationToken);
        if (!merge.Ok)
        {
            await reporter.EventAsync("log", "The notes merge could not be completed, so the notes ref is left as-is and the code merge proceeds without it: " + Secrets.Redact(merge.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
            return false;
        }

        // After a successful notes merge the temporary incoming ref is deleted.
        await ProcessRunner.RunAsync("git", ["-C", workspace, "update-ref", "-d", "refs/codon/notes-incoming"], cancellationToken, _options.Value.CommandTimeout);
        return true;
    }

    /// <summary>
    /// Fetches the human review entries for the reviewer's prompt. Any failure other than
    /// cancellation is logged and gives an empty string, so the review still runs.
    /// </summary>
    private async Task<string> FetchHumanEntriesAsync(JobReporter reporter, CancellationToken cancellationToken)
    {
        try
        {
            return await reporter.FetchReviewEntriesAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            this.LogReviewEntriesFetchFailed(exception.Message);
            return string.Empty;
        }
    }

    /// <summary>
    /// Runs the review agent over the commit range from the branch point to HEAD. Review tools are
    /// combined with read-only file tools, the optional report tool and any human review entries.
    /// </summary>
    private async Task RunReviewAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        string? sandboxError,
        CancellationToken cancellationToken)
    {
        var humanEntries = await this.FetchHumanEntriesAsync(reporter, cancellationToken);
        var (baseSha, headSha) = await this.ResolveRangeAsync(job, workspace, reporter, cancellationToken);
        var reviewTools = new ReviewTools(workspace, backend, baseSha, headSha, _options.Value, reporter);
        var functions = AgentTools.Assemble(WithReportTool(WithFiles(reviewTools.ToFunctions(), backend, workspace, readOnly: true, reporter), job, "Reviewer", reporter));
        var definition = ReviewAgent.CreateDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, ReviewAgent.CreatePrompt(job, baseSha, headSha, humanEntries));
        if (!string.IsNullOrWhiteSpace(sandboxError))
        {
            await reporter.EventAsync("log", "Reviewing on the fallback image; project tooling may be unavailable.", cancellationToken);
        }

        await reporter.EventAsync("log", "Review agent starting…", cancellationToken);
        await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
    }

    /// <summary>
    /// Runs the security review agent over the same resolved range. It uses QA tools in "security"
    /// mode, read-only file tools and the optional report tool.
    /// </summary>
    private async Task RunSecurityReviewAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        string? sandboxError,
        CancellationToken cancellationToken)
    {
        var (baseSha, headSha) = await this.ResolveRangeAsync(job, workspace, reporter, cancellationToken);
        var tools = new QaTools(workspace, backend, baseSha, headSha, "security", _options.Value, reporter);
        var functions = AgentTools.Assemble(WithReportTool(WithFiles(tools.ToFunctions(), backend, workspace, readOnly: true, reporter), job, "Security QA", reporter));
        var definition = QaAgent.CreateSecurityDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, QaAgent.CreateSecurityPrompt(job, baseSha, headSha));
        if (!string.IsNullOrWhiteSpace(sandboxError))
        {
            await reporter.EventAsync("log", "Reviewing on the fallback image; project tooling may be unavailable.", cancellationToken);
        }

        await reporter.EventAsync("log", "Security review agent starting…", cancellationToken);
        await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
    }

    /// <summary>
    /// Runs the application test agent. It uses QA tools in "testing" mode and read-only file
    /// tools, plus screenshot tools when the job enables a desktop environment or browser
    /// automation.
    /// </summary>
    private async Task RunAppTestAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        string? sandboxError,
        CancellationToken cancellationToken)
    {
        var (baseSha, headSha) = await this.ResolveRangeAsync(job, workspace, reporter, cancellationToken);
        var tools = new QaTools(workspace, backend, baseSha, headSha, "testing", _options.Value, reporter);
        IReadOnlyList<Microsoft.Extensions.AI.AIFunction> functions = WithFiles(tools.ToFunctions(), backend, workspace, readOnly: true, reporter);
        bool hasScreenshotTools = job.DesktopEnvironment || job.BrowserAutomation;
        if (hasScreenshotTools)
        {
            var screenshotTools = new ScreenshotTools(backend, workspace, job.DesktopEnvironment, job.BrowserAutomation, _options.Value, reporter);
            functions = [.. functions, .. screenshotTools.ToFunctions()];
        }

        // The report tool is added last, after any screenshot tools, and AgentTools.Assemble
        // builds the final list.
        functions = AgentTools.Assemble(WithReportTool(functions, job, "Test QA", reporter));
        var definition = QaAgent.CreateTestDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, QaAgent.CreateTestPrompt(job, baseSha, headSha));
        if (!string.IsNullOrWhiteSpace(sandboxError))
        {
            await reporter.EventAsync("log", "Testing on the fallback image; project tooling may be unavailable.", cancellationToken);
        }

        await reporter.EventAsync("log", "Application test agent starting…", cancellationToken);
        await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
    }

    /// <summary>
    /// Resolves the commit range shown to review agents. The base is the branch point from
    /// FetchBaseAsync, or HEAD~1 when that returns null. Both ends are shortened through
    /// ResolveShaAsync, and a reference that cannot be resolved passes through under its own name.
    /// </summary>
    private async Task<(string Base, string Head)> ResolveRangeAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var fetchedBase = await this.FetchBaseAsync(job, workspace, reporter, cancellationToken) ?? "HEAD~1";
        var baseSha = await this.ResolveShaAsync(workspace, fetchedBase, cancellationToken);
        var headSha = await this.ResolveShaAsync(workspace, HeadRef, cancellationToken);
        return (baseSha, headSha);
    }

    /// <summary>
    /// Finds the branch point between the base branch and HEAD. It returns null when the base
    /// branch or URL is blank or the fetch fails. It returns the BaseRef name itself when
    /// merge-base finds nothing.
    /// </summary>
    private async Task<string?> FetchBaseAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(job.BaseBranch) || string.IsNullOrWhiteSpace(job.RepoCloneUrl))
        {
            return null;
        }

        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        // A shallow checkout, such as the depth-1 job clone, has both sides fetched 200 commits
        // deep to find the branch point. If it lies further back on either side, merge-base fails
        // and the base branch tip is used instead. The deepen result is not checked.
        var shallow = await this.IsShallowAsync(workspace, cancellationToken);
        // The depth argument is only added for a shallow checkout; a full clone fetches without a
        // depth limit.
        string[] depth = shallow ? ["--depth", "200"] : [];
        var fetch = await reporter.WhileWorkingAsync("Fetching " + job.BaseBranch + " to find the branch point", token => ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, "fetch", .. depth, remote.Url, job.BaseBranch + ":" + BaseRef],
            token,
            _options.Value.CommandTimeout,
            environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(fetch.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!fetch.Ok)
        {
            return null;
        }

        if (shallow)
        {
            // Only a shallow checkout deepens the job branch side, which extends the history
            // behind HEAD.
            var deepen = await ProcessRunner.RunAsync("git", ["-C", workspace, "fetch", "--deepen", "200", remote.Url, job.JobBranch], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
            await reporter.EventAsync("terminal", Secrets.Redact(deepen.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        }

        var mergeBase = await ProcessRunner.RunAsync("git", ["-C", workspace, "merge-base", BaseRef, HeadRef], cancellationToken, _options.Value.CommandTimeout);
        var sha = mergeBase.Output.Trim();
        // A failed merge-base, or empty output from it, makes the base branch tip the base of the
        // range.
        return mergeBase.Ok && sha.Length > 0 ? sha : BaseRef;
    }

    /// <summary>
    /// Gives the short hash of a reference. If rev-parse fails or prints nothing, the reference is
    /// returned unchanged.
    /// </summary>
    private async Task<string> ResolveShaAsync(string workspace, string reference, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--short", reference], cancellationToken, _options.Value.CommandTimeout);
        var sha = result.Output.Trim();
        return result.Ok && sha.Length > 0 ? sha : reference;
    }

    /// <summary>
    /// Returns the full hash of HEAD. A failed rev-parse throws, because callers need a ref to
    /// return to.
    /// </summary>
    private async Task<string> HeadShaAsync(string workspace, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        if (!result.Ok)
        {
            throw new InvalidOperationException("Reading the job branch head failed.");
        }

        return result.Output.Trim();
    }

    /// <summary>
    /// Saves an interrupted job's work by committing any uncommitted changes and then pushing. It
    /// takes no job token; its own token source bounds the commit and push together by one
    /// CommandTimeout. Any failure except OutOfMemoryException, including that timeout, is logged
    /// and swallowed.
    /// </summary>
    private async Task SavePartialWorkAsync(AssignJob job, JobTools tools, LocalCheckoutGuard? localCheckout, JobReporter reporter)
    {
        using var cts = new CancellationTokenSource(_options.Value.CommandTimeout);
        try
        {
            if (await tools.HasUncommittedChangesAsync(cts.Token))
            {
                var result = await tools.GitCommitAsync("Codon: partial progress on " + job.WorkItemTitle + " (interrupted, continues next run)", cts.Token);
                await SafeEventAsync(reporter, "terminal", result);
            }

            var push = await tools.PushAsync(cts.Token);
            if (push.Ok)
            {
                // A successful push marks the guard, so disposing it deletes the temporary branch
                // instead of keeping it for unpushed commits.
                localCheckout?.MarkPushed();
                this.LogPartialSaved(job.JobId);
            }
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            this.LogPartialSaveFailed(exception, job.JobId);
        }
    }

    private static async Task PumpAsync(IAsyncEnumerable<AgentEvent> events, JobReporter reporter, CancellationToken cancellationToken)
    {
        // The stream interleaves an agent's message, its reasoning and its sub-agents'
        // work in arbitrary order, but those threads must not mix. Each contiguous run of a kind is
        // flushed as one self-contained segment (a paragraph of reasoning, a whole message, an entire
        // sub-agent response), so a later event persists what the earlier one was still accumulating.
        var reasoningSegment = (string?)null;
        // Each kind of stream has a buffer and a segment id. A null id means no segment of that
        // kind is open, and each Flush clears both the id and the buffer.
        var reasoning = new StringBuilder();
        var messageSegment = (string?)null;
        var message = new StringBuilder();
        var subAgentSegment = (string?)null;
        var subAgent = new StringBuilder();
        var subAgentName = (string?)null;

        // Persists the open reasoning segment with its text, and skips persisting when the buffer
        // is empty. The id is cleared either way, so the next reasoning delta opens a new segment.
        async Task FlushReasoning()
        {
            if (reasoningSegment is not null)
            {
                var flushed = reasoningSegment;
                if (reasoning.Length > 0)
                {
                    await reporter.SegmentAsync("reasoning", reasoning.ToString(), flushed, cancellationToken);
                }
            }

            reasoning.Clear();
            reasoningSegment = null;
        }

        // Does the same as FlushReasoning for the message buffer: an empty message is not
        // persisted, but its segment id is still closed.
        async Task FlushMessage()
        {
            if (messageSegment is not null)
            {
                var flushed = messageSegment;
                if (message.Length > 0)
                {
                    await reporter.SegmentAsync("message", message.ToString(), flushed, cancellationToken);
                }
            }

            message.Clear();
            messageSegment = null;
        }

        // Unlike the other flushes, this persists even an empty buffer. A sub-agent that started
        // but sent no text is still sealed. It also clears the display name.
        async Task FlushSubAgent()
        {
            if (subAgentSegment is not null)
            {
                var flushed = subAgentSegment;
                await reporter.SegmentAsync("subagent", subAgent.ToString(), flushed, cancellationToken);
            }

            subAgent.Clear();
            subAgentSegment = null;
            subAgentName = null;
        }

        // Events are handled in stream order. Text for each kind is sent as a delta under its
        // segment id and also buffered, so a flush can persist the whole segment at once.
        await foreach (var item in events.WithCancellation(cancellationToken))
        {
            switch (item)
            {
                case AgentReasoningDelta reason:
                    await FlushMessage();
                    // ??= keeps one segment id across consecutive reasoning deltas. The
                    // FlushMessage just above closes any message first, so switching back and
                    // forth gives separate segments. Example: reasoning, text, reasoning produces
                    // three segments.
                    reasoningSegment ??= NewSegment();
                    reasoning.Append(reason.Text);
                    await reporter.DeltaAsync(reasoningSegment, "reasoning", string.Empty, reason.Text, cancellationToken);
                    break;
                case AgentTextDelta text:
                    await FlushReasoning();
                    messageSegment ??= NewSegment();
                    message.Append(text.Text);
                    await reporter.DeltaAsync(messageSegment, "message", string.Empty, text.Text, cancellationToken);
                    break;
                case AgentSubAgentStarted started:
                    // A sub-agent runs on its own thread, so flush the parent thread first and
                    // start a fresh segment for the sub-agent's response.
                    await FlushReasoning();
                    await FlushMessage();
                    subAgentSegment = NewSegment();
                    subAgentName = started.DisplayName;
                    await reporter.DeltaAsync(subAgentSegment, "subagent", subAgentName, string.Empty, cancellationToken);
                    break;
                case AgentSubAgentDelta delta:
                    // A delta with no matching start still opens a segment, and it goes out with
                    // an empty name.
                    subAgentSegment ??= NewSegment();
                    subAgent.Append(delta.Text);
                    await reporter.DeltaAsync(subAgentSegment, "subagent", subAgentName ?? string.Empty, delta.Text, cancellationToken);
                    break;
                case AgentSubAgentCompleted:
                    // The parent resumes only after the sub-agent finishes, so seal its response.
                    await FlushSubAgent();
                    break;
                case AgentToolStarted tool:
                    await FlushReasoning();
                    await FlushMessage();
                    await reporter.EventAsync("tool", Trim("$ " + tool.ToolName + " " + tool.Arguments), cancellationToken);
                    break;
                // A completed tool does not flush anything; the started event has already closed
                // the parent segments.
                case AgentToolCompleted tool:
                    var detail = string.IsNullOrEmpty(tool.Detail) ? string.Empty : " " + tool.Detail;
                    await reporter.EventAsync("tool", Trim(tool.ToolName + ": " + (tool.Success ? "ok" : "error") + detail), cancellationToken);
                    break;
                case AgentWarning warning:
                    await FlushReasoning();
                    await FlushMessage();
                    await reporter.EventAsync("warning", Trim(warning.Text), cancellationToken);
                    break;
                // The completed text replaces whatever deltas were buffered, under the same
                // segment id when one was open, so the persisted message is the final text.
                case AgentMessageCompleted completed:
                    await FlushReasoning();
                    messageSegment ??= NewSegment();
                    message.Clear();
                    message.Append(completed.Text);
                    await FlushMessage();
                    break;
                // Buffers are flushed before throwing, so partial output is kept. RunAsync turns
                // the exception into a Failed outcome.
                case AgentFailed failed:
                    await FlushReasoning();
                    await FlushMessage();
                    await FlushSubAgent();
                    throw new InvalidOperationException(failed.Message);
                // The turn's end stops the pump even if the enumerator could yield more.
                // Everything open is flushed first.
                case AgentTurnCompleted:
                    await FlushReasoning();
                    await FlushMessage();
                    await FlushSubAgent();
                    return;
            }
        }

        // Reached when the stream ends without a completed turn; anything still open is flushed.
        await FlushReasoning();
        await FlushMessage();
        await FlushSubAgent();
    }

    /// <summary>
    /// A short segment id made of the first 8 of the 32 hex digits of a new GUID in "N" format.
    /// </summary>
    private static string NewSegment() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Final step of a development run: commits anything the agent left uncommitted and pushes the
    /// job branch. A failed push throws. A successful one marks the guard so the temporary branch
    /// is deleted.
    /// </summary>
    private static async Task CommitBackstopAsync(AssignJob job, JobTools tools, LocalCheckoutGuard? localCheckout, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (await tools.HasUncommittedChangesAsync(cancellationToken))
        {
            await reporter.EventAsync("log", "Committing remaining changes left by the agent.", cancellationToken);
            var committed = await tools.GitCommitAsync("Codon: " + job.WorkItemTitle, cancellationToken);
            await reporter.EventAsync("terminal", committed, cancellationToken);
        }

        var push = await tools.PushAsync(cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(push.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!push.Ok)
        {
            throw new InvalidOperationException("Pushing the job branch failed.");
        }

        localCheckout?.MarkPushed();
    }

    /// <summary>
    /// Sets the commit identity in the repository's config. A blank name falls back to "Codon" and
    /// a blank email to "codon@localhost", while a value such as "Ann" is used as given. The
    /// results are not checked.
    /// </summary>
    private async Task ConfigureIdentityAsync(AssignJob job, string workspace, CancellationToken cancellationToken)
    {
        await ProcessRunner.RunAsync("git", ["-C", workspace, "config", "user.name", Or(job.CommitName, "Codon")], cancellationToken, _options.Value.CommandTimeout);
        await ProcessRunner.RunAsync("git", ["-C", workspace, "config", "user.email", Or(job.CommitEmail, "codon@localhost")], cancellationToken, _options.Value.CommandTimeout);
    }

    /// <summary>
    /// Fetches the notes ref so jobs start from the remote's notes. A shallow repository fetches it
    /// at depth 1. A remote with no notes ref is silently ignored. Any other failure is logged and
    /// the job continues with whatever notes are local.
    /// </summary>
    private async Task FetchNotesAsync(string repository, GitRemote remote, AssignJob job, JobReporter reporter, CancellationToken cancellationToken)
    {
        var args = new List<string> { "-C", repository, "fetch" };
        if (await IsShallowAsync(repository, cancellationToken))
        {
            args.AddRange(["--depth", "1"]);
        }

        // The refspec has no leading +, so git does not overwrite a local notes ref that the
        // remote one does not fast-forward; that case ends up in the failure log below.
        args.AddRange([remote.Url, "refs/notes/codon:refs/notes/codon"]);
        var result = await ProcessRunner.RunAsync("git", args, cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
        if (!result.Ok)
        {
            if (CodonNotes.IsMissingRemoteRef(result.Output))
            {
                return;
            }

            await reporter.EventAsync("log", "Fetching the notes ref failed; the job proceeds with the notes already in the checkout: " + Secrets.Redact(result.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
            return;
        }

        await reporter.EventAsync("terminal", Secrets.Redact(Trim(result.Output), job.RepoCloneUrl, "<remote>"), cancellationToken);
    }

    /// <summary>
    /// True only when git prints exactly "true". A failed command counts as not shallow.
    /// </summary>
    private async Task<bool> IsShallowAsync(string repository, CancellationToken cancellationToken)
    {
        var shallow = await ProcessRunner.RunAsync("git", ["-C", repository, "rev-parse", "--is-shallow-repository"], cancellationToken, _options.Value.CommandTimeout);
        return shallow.Ok && shallow.Output.Trim() == "true";
    }

    /// <summary>
    /// Clones only the job branch, with submodules, at depth 1. It returns false after logging when
    /// there is no URL and throws when the clone fails. The later checks for a shallow repository
    /// react to this depth.
    /// </summary>
    private async Task<bool> CloneAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(job.RepoCloneUrl))
        {
            await reporter.EventAsync("log", "No repository URL was provided; skipping clone.", cancellationToken);
            return false;
        }

        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        var clone = await reporter.WhileWorkingAsync("Cloning branch " + job.JobBranch, token => ProcessRunner.RunAsync(
            "git",
            ["clone", "--branch", job.JobBranch, "--recurse-submodules", "--depth", "1", remote.Url, workspace],
            token,
            _options.Value.CommandTimeout,
            environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(clone.Output, job.RepoCloneUrl, "<repo-url>"), cancellationToken);
        if (!clone.Ok)
        {
            throw new InvalidOperationException("Clone failed.");
        }

        await ProcessRunner.RunAsync("git", ["-C", workspace, "remote", "set-url", "origin", remote.Url], cancellationToken, _options.Value.CommandTimeout);
        await this.FetchNotesAsync(workspace, remote, job, reporter, cancellationToken);
        return true;
    }

    /// <summary>
    /// Switches the bound checkout onto a temporary branch built from the remote job branch, and
    /// returns a guard that can undo the switch. The checkout must be clean and its status
    /// readable. The original ref and local identity are recorded before anything changes. Every
    /// refusal throws, and RunAsync turns that into Failed.
    /// </summary>
    private async Task<LocalCheckoutGuard> PrepareLocalCheckoutAsync(AssignJob job, string workspace, JobReporter reporter, CancellationToken cancellationToken)
    {
        var dirty = await ProcessRunner.RunAsync("git", ["-C", workspace, "status", "--porcelain"], cancellationToken, _options.Value.CommandTimeout);
        if (!dirty.Ok)
        {
            throw new InvalidOperationException("Reading the local checkout's status failed; the job cannot start safely.");
        }

        if (!string.IsNullOrWhiteSpace(dirty.Output))
        {
            throw new InvalidOperationException("The local checkout has uncommitted changes; commit or stash them before running the job:\n" + GitStatus.FormatDirtyEntries(dirty.Output));
        }

        // This is the branch name, or the HEAD hash when detached. The guard checks it out again
        // when the job ends.
        var originalRef = await this.CurrentBranchOrShaAsync(workspace, cancellationToken);

        // Read the checkout's own local git identity, not the config chain, so that the restore
        // puts back exactly the local values.
        var originalUserName = await LocalConfigAsync(workspace, "user.name", _options.Value.CommandTimeout, cancellationToken);
        var originalUserEmail = await LocalConfigAsync(workspace, "user.email", _options.Value.CommandTimeout, cancellationToken);
        if (string.IsNullOrWhiteSpace(job.RepoCloneUrl))
        {
            throw new InvalidOperationException("No repository URL was provided; the job branch cannot be prepared in the local checkout.");
        }

        var remote = GitRemote.FromUrl(job.RepoCloneUrl);
        // The remote job branch is fetched into a job-specific ref outside refs/heads, and the
        // leading + force-updates it over any copy from an earlier run.
        var fetchRef = $"refs/codon/job-{job.JobId}";
        var fetch = await reporter.WhileWorkingAsync("Fetching job branch " + job.JobBranch, token => ProcessRunner.RunAsync("git", ["-C", workspace, "fetch", remote.Url, $"+{job.JobBranch}:{fetchRef}"], token, _options.Value.CommandTimeout, environment: remote.Environment), cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(fetch.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!fetch.Ok)
        {
            throw new InvalidOperationException("Fetching the job branch '" + job.JobBranch + "' from the remote failed; the job cannot start safely in the local checkout.");
        }

        await this.FetchNotesAsync(workspace, remote, job, reporter, cancellationToken);

        var tempBranch = "codon-job-" + job.JobId;
        // Counts commits on an old temporary branch that are not on the fetched job branch.
        // Example: a branch two commits ahead of fetchRef gives 2, and the job refuses rather than
        // let checkout -B discard them.
        var carried = await CountUnpushedCommitsAsync(workspace, tempBranch, fetchRef, _options.Value.CommandTimeout, cancellationToken);
        if (carried > 0)
        {
            throw new InvalidOperationException($"The temporary branch '{tempBranch}' left by an earlier run of this job contains {carried} commit(s) that are not on the remote job branch (possibly preserved partial work); refusing to overwrite it. Move it to another name or delete it with 'git branch -D {tempBranch}' when you no longer need it, then run the job again.");
        }

        // -B creates the temporary branch, or resets an existing one, to the fetched job branch
        // and checks it out.
        var switchResult = await ProcessRunner.RunAsync("git", ["-C", workspace, "checkout", "-B", tempBranch, fetchRef], cancellationToken, _options.Value.CommandTimeout);
        if (!switchResult.Ok)
        {
            throw new InvalidOperationException("Switching the local checkout onto " + tempBranch + " failed.");
        }

        await reporter.EventAsync("log", $"Working on {tempBranch}, created from the remote {job.JobBranch}; the checkout returns to '{originalRef}' when the job ends.", cancellationToken);
        // The guard gets everything needed to undo this: the original ref, the temporary branch,
        // the fetch ref and the original local identity values.
        return new LocalCheckoutGuard(workspace, originalRef, tempBranch, fetchRef, _options.Value, reporter, originalUserName, originalUserEmail);
    }

    /// <summary>
    /// Reads a key from the repository's own config only. It returns null when the key is not set
    /// there, because git config --get then exits non-zero.
    /// </summary>
    private static async Task<string?> LocalConfigAsync(string workspace, string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync("git", ["-C", workspace, "config", "--local", "--get", key], cancellationToken, timeout);
        return result.Ok ? result.Output : null;
    }

    /// <summary>
    /// Counts commits on branch that are not reachable from reference, using rev-list
    /// reference..branch. It returns 0 when the branch does not exist, or when the count fails or
    /// is not an integer.
    /// </summary>
    private static async Task<int> CountUnpushedCommitsAsync(string workspace, string branch, string reference, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var exists = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-parse", "--verify", "--quiet", "refs/heads/" + branch], cancellationToken, timeout);
        if (!exists.Ok)
        {
            return 0;
        }

        var count = await ProcessRunner.RunAsync("git", ["-C", workspace, "rev-list", "--count", reference + ".." + branch], cancellationToken, timeout);
        return count.Ok && int.TryParse(count.Output, out var value) ? value : 0;
    }

    private async Task<string> CurrentBranchOrShaAsync(string workspace, CancellationToken cancellationToken)
    {
        // A named branch is preferred, so the restore goes back to the branch rather than to a
        // detached hash. HeadShaAsync throws if HEAD cannot be read either.
        return await CurrentBranchAsync(workspace, cancellationToken) ?? await HeadShaAsync(workspace, cancellationToken);
    }

    private async Task<string?> CurrentBranchAsync(string workspace, CancellationToken cancellationToken)
    {
        // symbolic-ref --quiet fails without output on a detached HEAD, and that becomes null.
        var result = await ProcessRunner.RunAsync("git", ["-C", workspace, "symbolic-ref", "--quiet", "--short", "HEAD"], cancellationToken, _options.Value.CommandTimeout);
        return result.Ok && !string.IsNullOrWhiteSpace(result.Output) ? result.Output.Trim() : null;
    }

    /// <summary>
    /// Appends report tools labelled with the agent's name when the job enables them. Otherwise the
    /// list is returned unchanged.
    /// </summary>
    private static IReadOnlyList<Microsoft.Extensions.AI.AIFunction> WithReportTool(
        IReadOnlyList<Microsoft.Extensions.AI.AIFunction> functions,
        AssignJob job,
        string agent,
        JobReporter reporter) =>
        job.ReportToolEnabled
            ? [.. functions, .. new ReportTools(agent, reporter).ToFunctions()]
            : functions;

    /// <summary>
    /// Appends file tools bound to the backend and workspace. readOnly limits which file functions
    /// are produced, and reasons is passed through when given.
    /// </summary>
    private IReadOnlyList<Microsoft.Extensions.AI.AIFunction> WithFiles(
        IReadOnlyList<Microsoft.Extensions.AI.AIFunction> functions,
        IExecutionBackend backend,
        string workspace,
        bool readOnly,
        JobReporter reporter,
        ChangeReasons? reasons = null) =>
        [.. functions, .. new FileTools(backend, workspace, _options.Value, reporter, reasons).ToFunctions(readOnly)];

    /// <summary>
    /// Runs a shell command inside the backend that lists up to 20 lines of the quoted work
    /// directory and prints its current branch. `|| true` keeps a non-repository directory from
    /// failing the command.
    /// </summary>
    private async Task ProbeAsync(IExecutionBackend backend, JobReporter reporter, CancellationToken cancellationToken)
    {
        var quoted = ProcessRunner.ShellQuote(backend.WorkDir);
        var probe = await backend.ExecAsync(
            "sh",
            [backend.ShellFlags, $"ls -la {quoted} | head -20; echo; git -C {quoted} rev-parse --abbrev-ref HEAD 2>/dev/null || true"],
            cancellationToken,
            _options.Value.CommandTimeout);
        await reporter.EventAsync("terminal", probe.Text, cancellationToken);
    }


    /// <summary>
    /// Sends a status with no token and swallows every exception except OutOfMemoryException, so
    /// reporting the final outcome can never throw out of RunAsync.
    /// </summary>
    private static async Task SafeStatusAsync(JobReporter reporter, string status, string? detail, MergeOutcome? mergeOutcome = null)
    {
        try
        {
            await reporter.StatusAsync(status, detail, mergeOutcome);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    /// <summary>
    /// Sends an event with no token, and swallows failures the same way SafeStatusAsync does. Error
    /// paths and cleanup paths use it.
    /// </summary>
    private static async Task SafeEventAsync(JobReporter reporter, string kind, string text)
    {
        try
        {
            await reporter.EventAsync(kind, text);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
        }
    }

    private async Task ResetWorkspaceAsync(string workspace, CancellationToken cancellationToken)
    {
        // Purge whatever an earlier run of this job left in the workspace before recreating it empty.
        await Sandbox.PurgeWorkspaceAsync(workspace, _options.Value.WorkspaceRoot, _options.Value.JobImage, cancellationToken, _options.Value.CommandTimeout);
        // The directory is recreated after the purge, so the clone always targets an existing
        // empty directory.
        Directory.CreateDirectory(workspace);
    }

    /// <summary>
    /// Cleans up the backend while swallowing every exception except OutOfMemoryException. This
    /// lets the finally in RunAsync go on to untrack the job.
    /// </summary>
    private static async Task SafeCleanupAsync(IExecutionBackend backend, bool preserveWorkspace)
    {
        try
        {
            await backend.CleanupAsync(preserveWorkspace);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // Best effort.
        }
    }

    /// <summary>
    /// Caps reported text at 4000 characters. Example: a 4500-character output becomes its first
    /// 4000 characters followed by "…".
    /// </summary>
    private static string Trim(string text) => text.Length <= 4000 ? text : text[..4000] + "…";

    /// <summary>
    /// Copies the job's variables into a new list for the backend's environment.
    /// </summary>
    private static IReadOnlyList<Variable> Env(AssignJob job) => [.. job.Variables];

    /// <summary>
    /// Returns fallback when value is null, empty or whitespace. Example: Or("  ", "Codon") gives
    /// "Codon".
    /// </summary>
    private static string Or(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// These logging methods are generated from their attributes, and the message templates fill in
    /// the job id or error text.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Error, Message = "Job {JobId} failed.")]
    private partial void LogJobFailed(Exception exception, string jobId);

    [LoggerMessage(Level = LogLevel.Information, Message = "Job {JobId} was interrupted; partial work committed and pushed for continuation.")]
    private partial void LogPartialSaved(string jobId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Job {JobId} was interrupted but its partial work could not be saved.")]
    private partial void LogPartialSaveFailed(Exception exception, string jobId);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Fetching the job's human review entries failed: {Error}; they will be re-sent next round.")]
    private partial void LogReviewEntriesFetchFailed(string error);

    // A rejected push can be a race with another agent: the branch advanced while the job ran.
    // Push-capable jobs then fetch the remote tip, replay their change onto it and push once more.
    private const int MaxMergePushAttempts = 3;

    /// <summary>
    /// The merge clone keeps the fetched job branch under this ref, outside refs/heads, and merges,
    /// finalizes and reads outcomes from it.
    /// </summary>
    private const string MergeJobRef = "refs/codon/job";

    /// <summary>
    /// Review range resolution fetches the base branch tip to this ref. The guard deletes it when
    /// the bound checkout is restored.
    /// </summary>
    private const string BaseRef = "refs/codon/base";

    /// <summary>
    /// The head end of review ranges is always the checked-out commit.
    /// </summary>
    private const string HeadRef = "HEAD";

    /// <summary>
    /// Undoes PrepareLocalCheckoutAsync when the job ends. It keeps any work the job left behind on
    /// the temporary branch, restores the local identity, returns to the original ref, and deletes
    /// the temporary branch and refs.
    /// </summary>
    private sealed class LocalCheckoutGuard : IAsyncDisposable
    {
        private readonly string _workspace;
        private readonly string _originalRef;
        private readonly string _tempBranch;
        private readonly string _fetchRef;
        private readonly WorkerOptions _options;
        private readonly JobReporter _reporter;
        private readonly string? _originalUserName;
        private readonly string? _originalUserEmail;
        /// <summary>
        /// Set by MarkPushed after a successful push of the job branch. While it is false, disposal
        /// checks whether the branch holds commits the remote lacks.
        /// </summary>
        private bool _pushed;

        public LocalCheckoutGuard(string workspace, string originalRef, string tempBranch, string fetchRef, WorkerOptions options, JobReporter reporter, string? originalUserName, string? originalUserEmail)
        {
            _workspace = workspace;
            _originalRef = originalRef;
            _tempBranch = tempBranch;
            _fetchRef = fetchRef;
            _options = options;
            _reporter = reporter;
            _originalUserName = originalUserName;
            _originalUserEmail = originalUserEmail;
        }

        public void MarkPushed() => _pushed = true;

        /// <summary>
        /// Every git call here uses CancellationToken.None, so the restore still runs after the job
        /// was cancelled. Any exception except OutOfMemoryException is only logged.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                // A job that left uncommitted work (the backstop or interruption commit was
                // unsuccessful) would lose it when the temporary branch is deleted; commit it onto
                // the branch so it survives the restore.
                var preservedPartialWork = await this.PreservePartialWorkAsync();
                // The branch is kept when uncommitted work was just committed to it, or when it
                // was never pushed and holds commits the fetch ref lacks. Short-circuiting skips
                // the count in both other cases.
                var keepBranch = preservedPartialWork || (!this._pushed && await this.PreserveUnpushedCommitsAsync());

                await JobRunner.RestoreLocalIdentityAsync(this._workspace, this._options, this._reporter, this._originalUserName, this._originalUserEmail);

                var restore = await ProcessRunner.RunAsync("git", ["-C", this._workspace, "checkout", this._originalRef], CancellationToken.None, this._options.CommandTimeout);
                if (!restore.Ok)
                {
                    await SafeEventAsync(this._reporter, "log", $"Restoring the checkout to '{this._originalRef}' failed; it may still be on {this._tempBranch}: {restore.Output}");
                    // If the checkout cannot switch back, the temporary branch and refs are left
                    // in place; deleting the checked-out branch would not work anyway.
                    return;
                }

                if (!keepBranch)
                {
                    await ProcessRunner.RunAsync("git", ["-C", this._workspace, "branch", "-D", this._tempBranch], CancellationToken.None, this._options.CommandTimeout);
                }

                // Both temporary refs are deleted once the checkout is back on its original ref.
                await ProcessRunner.RunAsync("git", ["-C", this._workspace, "update-ref", "-d", this._fetchRef], CancellationToken.None, this._options.CommandTimeout);
                await ProcessRunner.RunAsync("git", ["-C", this._workspace, "update-ref", "-d", "refs/codon/base"], CancellationToken.None, this._options.CommandTimeout);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                await SafeEventAsync(this._reporter, "log", "Cleaning up the local checkout failed: " + exception.Message);
            }
        }

        /// <summary>
        /// Commits uncommitted work onto the temporary branch before the switch back. The identity
        /// is passed with -c, so the commit needs no configured identity and changes no config. It
        /// returns true whenever the tree was dirty, even if the commit failed, so the branch is
        /// kept either way.
        /// </summary>
        private async Task<bool> PreservePartialWorkAsync()
        {
            var status = await ProcessRunner.RunAsync("git", ["-C", this._workspace, "status", "--porcelain"], CancellationToken.None, this._options.CommandTimeout);
            if (!status.Ok || string.IsNullOrWhiteSpace(status.Output))
            {
                return false;
            }

            var add = await ProcessRunner.RunAsync("git", ["-C", this._workspace, "add", "-A"], CancellationToken.None, this._options.CommandTimeout);
            if (!add.Ok)
            {
                await SafeEventAsync(this._reporter, "log", "Staging the job's uncommitted work failed: " + add.Output);
            }

            var commit = await ProcessRunner.RunAsync("git", ["-C", this._workspace, "-c", "user.name=Codon", "-c", "user.email=codon@local", "commit", "-m", "Codon: work left uncommitted when the job ended without a clean result"], CancellationToken.None, this._options.CommandTimeout);
            // A "nothing to commit" reply counts as success, as happens for example when the dirty
            // entries could not be staged.
            if (!commit.Ok && !commit.Output.Contains("nothing to commit", StringComparison.OrdinalIgnoreCase))
            {
                await SafeEventAsync(this._reporter, "log", "Committing the job's uncommitted work to " + this._tempBranch + " failed; the checkout may stay dirty: " + commit.Output);
            }
            else
            {
                await SafeEventAsync(this._reporter, "log", "The job left uncommitted work; it is committed on " + this._tempBranch + " (not pushed) for you to inspect.");
            }

            return true;
        }

        /// <summary>
        /// True when the temporary branch holds commits that are not on the fetched job branch. The
        /// count is logged so the user knows the branch was kept.
        /// </summary>
        private async Task<bool> PreserveUnpushedCommitsAsync()
        {
            var carried = await CountUnpushedCommitsAsync(this._workspace, this._tempBranch, this._fetchRef, this._options.CommandTimeout, CancellationToken.None);
            if (carried <= 0)
            {
                return false;
            }

            await SafeEventAsync(this._reporter, "log", $"The job's {carried} commit(s) did not reach the remote; they are preserved on {this._tempBranch} (not pushed) for you to inspect.");
            return true;
        }
    }

    /// <summary>
    /// A status string and detail for the final report, plus the merge outcome when a merge
    /// advanced the base branch.
    /// </summary>
    private readonly record struct JobOutcome(string Status, string Detail, MergeOutcome? MergeOutcome = null);

    /// <summary>
    /// Puts the checkout's local user.name and user.email back to their recorded values. A key that
    /// matches already is skipped. A key that was absent before is unset with --local, and any
    /// other key is set back to its old value. Example: originally unset but now "Codon" leads to
    /// an unset. Failures are logged, not thrown.
    /// </summary>
    private static async Task RestoreLocalIdentityAsync(string workspace, WorkerOptions options, JobReporter reporter, string? userName, string? userEmail)
    {
        foreach (var (key, value) in new[] { ("user.name", userName), ("user.email", userEmail) })
        {
            var current = await LocalConfigAsync(workspace, key, options.CommandTimeout, CancellationToken.None);
            if (current == value)
            {
                continue;
            }

            var args = value is null
                ? new[] { "config", "--local", "--unset", key }
                : new[] { "config", key, value };
            var result = await ProcessRunner.RunAsync("git", ["-C", workspace, .. args], CancellationToken.None, options.CommandTimeout);
            if (!result.Ok)
            {
                await SafeEventAsync(reporter, "log", $"Restoring the checkout's local git identity ({key}) failed: {result.Output}");
            }
        }
    }
}
