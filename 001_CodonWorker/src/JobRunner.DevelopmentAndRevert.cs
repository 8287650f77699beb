using Codon.Agents;
using Codon.Worker.Contracts;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

public sealed partial class JobRunner
{
    /// <summary>
    /// The coding agent implements the work item on the job branch. Whatever it leaves is committed
    /// and pushed by the backstop; a run that neither committed nor left a change ends as NoChanges,
    /// with the reason the agent declared when it declared one. A cancelled run saves its partial
    /// work on the job branch first, so the next run resumes it.
    /// </summary>
    private async Task<JobOutcome> RunDevelopmentAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        string? sandboxError,
        LocalCheckoutGuard? localCheckout,
        CancellationToken cancellationToken)
    {
        await this.ConfigureIdentityAsync(job, workspace, cancellationToken);
        var humanEntries = await this.FetchHumanEntriesAsync(reporter, cancellationToken);
        var startSha = await this.HeadShaAsync(workspace, cancellationToken);
        var reasons = new ChangeReasons(job.JobId, "coder", reporter.Scrub);
        var tools = new JobTools(workspace, backend, job.RepoCloneUrl, job.JobBranch, Sandbox.ImageTag(job.ProjectId), _options.Value, reporter, Env(job), reasons);
        IReadOnlyList<AIFunction> functions = WithFiles([.. tools.ToFunctions(), tools.NoChangesFunction], backend, workspace, readOnly: false, reporter, reasons);
        // As for the test agent: screenshot tools only with a desktop or browser, the report tool
        // after them, and Assemble last.
        if (job.DesktopEnvironment || job.BrowserAutomation)
        {
            var screenshotTools = new ScreenshotTools(backend, workspace, job.DesktopEnvironment, job.BrowserAutomation, _options.Value, reporter);
            functions = [.. functions, .. screenshotTools.ToFunctions()];
        }

        functions = AgentTools.Assemble(WithReportTool(functions, job, "Coder", reporter));
        var definition = WorkerAgent.CreateDefinition(job, backend, functions);
        var request = new AgentRunRequest(definition, null, WorkerAgent.CreatePrompt(job, sandboxError, humanEntries));
        if (!string.IsNullOrWhiteSpace(sandboxError))
        {
            await reporter.EventAsync("log", "Working on the fallback image; project tooling may be unavailable.", cancellationToken);
        }

        await reporter.EventAsync("log", "Coding agent starting…", cancellationToken);
        try
        {
            await PumpAsync(_agentRunner.RunAsync(request, cancellationToken), reporter, cancellationToken);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            await this.SavePartialWorkAsync(job, tools, localCheckout, reporter);
            throw;
        }

        if (!await tools.HasUncommittedChangesAsync(cancellationToken) && await this.HeadShaAsync(workspace, cancellationToken) == startSha)
        {
            return new JobOutcome("NoChanges", tools.NoChangesReason ?? "The agent finished without changing anything.");
        }

        await CommitBackstopAsync(job, tools, localCheckout, reporter, cancellationToken);
        return new JobOutcome("Succeeded", $"Changes committed and pushed to {job.JobBranch}.");
    }

    /// <summary>
    /// Reverts the recorded merge commit on the base branch and pushes the result. The revert runs in
    /// the bound checkout when the job has one, brought up to the remote tip by a pure fast-forward,
    /// and otherwise in a fresh full clone. Every refusal leaves the base branch untouched. A revert
    /// that conflicts is handed to the merge agent with the revert prompt; whatever does not end in a
    /// pushed revert puts the bound checkout back where it was.
    /// </summary>
    private async Task<JobOutcome> RunRevertAsync(
        AssignJob job,
        string workspace,
        IExecutionBackend backend,
        JobReporter reporter,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(job.RepoCloneUrl) || string.IsNullOrWhiteSpace(job.BaseBranch) || string.IsNullOrWhiteSpace(job.MergeSha))
        {
            return new JobOutcome("Failed", "Revert needs a repository, a base branch and the recorded merge commit.");
        }

        await reporter.EventAsync("log", $"Reverting merge {MergeAgent.Short(job.MergeSha)} on {job.BaseBranch}…", cancellationToken);
        var local = !string.IsNullOrWhiteSpace(job.LocalCheckoutPath) && workspace == job.LocalCheckoutPath;
        string? originalUserName = null;
        string? originalUserEmail = null;
        if (local)
        {
            var refusal = await this.PrepareLocalCheckoutForRevertAsync(job, workspace, reporter, cancellationToken);
            if (refusal is not null)
            {
                return new JobOutcome("Failed", refusal);
            }

            var remote = GitRemote.FromUrl(job.RepoCloneUrl);
            var pull = await ProcessRunner.RunAsync("git", ["-C", workspace, "pull", "--ff-only", "--no-rebase", remote.Url, job.BaseBranch], cancellationToken, _options.Value.CommandTimeout, environment: remote.Environment);
            if (!pull.Ok)
            {
                return new JobOutcome("Failed", "Bringing the local checkout up to the remote " + job.BaseBranch + " failed: " + Secrets.Redact(Trim(pull.Output), job.RepoCloneUrl, "<remote>"));
            }

            // The checkout's own identity is put back when the revert ends, as the guard does for
            // the other phases.
            originalUserName = await LocalConfigAsync(workspace, "user.name", _options.Value.CommandTimeout, cancellationToken);
            originalUserEmail = await LocalConfigAsync(workspace, "user.email", _options.Value.CommandTimeout, cancellationToken);
        }
        else
        {
            await this.CloneForRevertAsync(job, workspace, reporter, cancellationToken);
        }

        try
        {
            await this.ConfigureIdentityAsync(job, workspace, cancellationToken);
            return await this.RevertAndPushAsync(job, workspace, backend, reporter, local, cancellationToken);
        }
        finally
        {
            if (local)
            {
                await RestoreLocalIdentityAsync(workspace, _options.Value, reporter, originalUserName, originalUserEmail);
            }
        }
    }

    private async Task<JobOutcome> RevertAndPushAsync(AssignJob job, string workspace, IExecutionBackend backend, JobReporter reporter, bool local, CancellationToken cancellationToken)
    {
        var refused = await this.RefuseIfNotRevertibleAsync(job, workspace, cancellationToken);
        if (refused is not null)
        {
            return new JobOutcome("Failed", refused);
        }

        var baseRef = await this.HeadShaAsync(workspace, cancellationToken);
        // -m 1 keeps the first parent, the base side, and takes out what the merged branch brought.
        var revert = await ProcessRunner.RunAsync("git", ["-C", workspace, "revert", "--no-edit", "-m", "1", job.MergeSha], cancellationToken, _options.Value.CommandTimeout);
        await reporter.EventAsync("terminal", Trim(revert.Output), cancellationToken);
        if (!revert.Ok)
        {
            await reporter.EventAsync("log", "The revert has conflicts; starting the merge agent to resolve them.", cancellationToken);
            if (!CanRunAgent(job))
            {
                var discarded = !local || await this.DiscardRevertAsync(workspace, baseRef, reporter, cancellationToken);
                return new JobOutcome("NeedsReview", "The revert conflicts with later work on " + job.BaseBranch + " and needs manual resolution; no agent is available." + RestorationCaveat(discarded));
            }

            var sandboxError = await backend.PrepareAsync(job, reporter, cancellationToken);
            var tools = new MergeTools(workspace, backend, job.RepoCloneUrl, _options.Value, reporter);
            await this.RunRevertAgentAsync(job, workspace, backend, reporter, tools, sandboxError, cancellationToken);
            if (!await this.FinalizeRevertAsync(workspace, tools, baseRef, reporter, cancellationToken))
            {
                var unresolved = await this.UnresolvedTextAsync(workspace, cancellationToken);
                var discarded = !local || await this.DiscardRevertAsync(workspace, baseRef, reporter, cancellationToken);
                return new JobOutcome("NeedsReview", $"The merge agent could not complete the revert (unresolved: {unresolved}); a manual revert is needed." + RestorationCaveat(discarded));
            }
        }

        var notesIncoming = await this.ReconcileNotesAsync(job, workspace, reporter, cancellationToken);
        var push = await this.PushBranchAsync(job, workspace, job.BaseBranch, notesIncoming, reporter, cancellationToken);
        await reporter.EventAsync("terminal", Secrets.Redact(push.Output, job.RepoCloneUrl, "<remote>"), cancellationToken);
        if (!push.Ok)
        {
            var discarded = !local || await this.DiscardRevertAsync(workspace, baseRef, reporter, cancellationToken);
            return new JobOutcome("Failed", "Pushing the reverted " + job.BaseBranch + " failed." + RestorationCaveat(discarded));
        }

        return new JobOutcome("Succeeded", $"Reverted merge {MergeAgent.Short(job.MergeSha)} on {job.BaseBranch}.");
    }
}
