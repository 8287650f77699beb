/*
 * Drives the delivery application layer through a JobHost fixture: each test sends commands and
 * queries with host.Send and host.Query, then checks the in-memory rows the host exposes (Jobs,
 * Workers, Approvals, Rollbacks, Settings, Reasons), its git fake and its Notices. xUnit builds a
 * new class instance for each test, so every test starts from a fresh host. Where a command needs
 * an earlier state, the test moves the domain object there by hand, with calls such as
 * MarkReadyToMerge, Fail or Complete, before sending the command.
 */
using Codon.Application.Abstractions;
using Codon.Application.Access;
using Codon.Application.Delivery;
using Codon.Application.Planning;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Tests.Application.Jobs;

public class DeliveryJobTests
{
    private readonly JobHost host = new();
    private static readonly ProjectId P = JobHost.Project;

    private Task<DevelopmentRun> StartAsync() => host.StartRunAsync();

    [Fact]
    public async Task Milestone_development_starts_a_run_whose_jobs_take_review_entries_models_and_approvals()
    {
        var run = await StartAsync();
        // Starting a run is expected to branch from "main", checked on the newest branch the git
        // fake recorded.
        Assert.Equal("main", host.Git.Branches[^1].From);
        // A second start for the milestone that already has a run must be refused.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new StartMilestoneDevelopmentCommand(P, run.MilestoneId)));

        var view = (await host.Query(new GetDevelopmentRunQuery(run.Id)))!;
        Assert.Equal(("Login flow", "Running", 2), (view.MilestoneTitle, view.Status, view.Jobs.Count));
        var job = new JobId(view.Jobs[0].Id);

        await host.Send(new PostReviewEntryCommand(P, job, ReviewPostChannel.Review, ReviewEntryKind.Flag, "a.cs", 3, 4, "null check"));
        var entry = Assert.Single(await host.Query(new GetJobReviewQuery(job)));
        Assert.Equal(("Human", "Flag", "a.cs"), (entry.Author, entry.Kind, entry.File));
        var posted = Assert.Single(await host.Query(new GetJobEventsQuery(job, 0)));
        Assert.Equal(("flag", "a.cs:3-4"), (posted.Kind, posted.Text));

        // The model is given with spaces around it and is expected back trimmed, as "gpt-x".
        var model = await host.Send(new SetJobModelCommand(P, job, " gpt-x "));
        Assert.Equal(("gpt-x", false), (model.LlmModelOverride, model.ApprovalPending));

        // The approval row is seeded directly, so the command decides a request that already
        // exists.
        host.Approvals.Rows.Add(JobApproval.Create(P, job, "req-1", ApprovalKind.Host, "run npm install", null));
        var decided = await host.Send(new DecideJobApprovalCommand(P, job, "req-1", true));
        Assert.Equal(("Approved", "alice"), (decided.Status, decided.DecidedBy));
        // A request can be decided only once; the unknown "req-2" gives NotFoundException instead.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new DecideJobApprovalCommand(P, job, "req-1", false)));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new DecideJobApprovalCommand(P, job, "req-2", false)));
    }

    [Fact]
    public async Task A_merged_run_is_previewed_and_rolled_back_and_a_running_one_retried_and_cancelled()
    {
        var run = await StartAsync();
        // Merging needs the run to be ready to merge; the merge moves it to the Merging stage and
        // enqueues a MilestoneMerge job.
        run.MarkReadyToMerge();
        await host.Send(new MergeMilestoneCommand(run.Id));
        Assert.Equal(RunStage.Merging, run.Stage);
        Assert.Contains(host.Jobs.Rows, j => j.RunId == run.Id && j.Kind == JobKind.MilestoneMerge);

        var git = host.Git;
        // Graph: c (the milestone work) and the merge d both sit on base b, and the hotfix e
        // follows d and touches the same a.cs.
        git.Commit('b', "base", null, "a.cs");
        git.Commit('c', "login form", 'b', "a.cs");
        git.Commit('d', "merge login flow", 'b', "a.cs");
        git.Commit('e', "hotfix", 'd', "a.cs");
        // The outcome names d as the merge commit, b as the base and c as the head of the merged
        // work.
        run.RecordMergeOutcome(JobHost.GitFake.Sha('d'), JobHost.GitFake.Sha('b'), JobHost.GitFake.Sha('c'));
        run.Complete();
        var preview = (await host.Query(new GetRunRollbackPreviewQuery(run.Id))).Value!;
        // The test expects the brought-in list to hold only c and the conflict-risk list only e,
        // with no clean revert likely.
        Assert.Equal(("merge login flow", true, false), (preview.Merge!.Subject, preview.MergeCommitOnBase, preview.CleanRevertLikely));
        Assert.Equal(["login form"], preview.BroughtInCommits!.Select(c => c.Title));
        Assert.Equal(["hotfix"], preview.ConflictRiskCommits!.Select(c => c.Title));
        // An unknown run gives a NotFound failure in the result rather than an exception.
        Assert.Equal(GitCodeFailure.NotFound, (await host.Query(new GetRunRollbackPreviewQuery(new DevelopmentRunId(Guid.NewGuid())))).Failure);

        // A reason made only of whitespace is refused.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new RollbackMilestoneCommand(run.Id, " ")));
        await host.Send(new RollbackMilestoneCommand(run.Id, "broke login"));
        Assert.Equal(RunStatus.RolledBack, run.Status);
        Assert.Equal("broke login", host.Rollbacks.Rows.Single().Reason);
        Assert.Contains(host.Jobs.Rows, j => j.RunId == run.Id && j.Kind == JobKind.MilestoneRevert);

        var second = await StartAsync();
        var failed = host.Jobs.Rows.First(j => j.RunId == second.Id);
        // The job is walked from assigned to running to failed by hand, so the retry starts from a
        // failed job.
        failed.Assign(new WorkerNodeId(Guid.NewGuid()), "b1");
        failed.MarkRunning();
        failed.Fail();
        await host.Send(new RetryJobCommand(failed.Id));
        second.FlagForHuman("stuck");
        await host.Send(new RetryMilestoneCommand(second.Id));
        // The retry puts the job back to Pending, and retrying the flagged milestone puts the run
        // back to Developing.
        Assert.Equal((JobStatus.Pending, RunStage.Developing), (failed.Status, second.Stage));

        failed.Assign(new WorkerNodeId(Guid.NewGuid()), "b2");
        failed.MarkRunning();
        // Cancelling cancels every job of the run, and the host records that the run outcome was
        // signalled and the running job stopped.
        await host.Send(new CancelDevelopmentRunCommand(second.Id));
        Assert.Equal(RunStatus.Cancelled, second.Status);
        Assert.All(host.Jobs.Rows.Where(j => j.RunId == second.Id), j => Assert.Equal(JobStatus.Cancelled, j.Status));
        Assert.Contains("SignalRunOutcomeAsync", host.Notices);
        Assert.Contains("StopJobAsync", host.Notices);
        // A run that is already cancelled cannot be cancelled again.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new CancelDevelopmentRunCommand(second.Id)));
    }

    [Fact]
    public async Task Worker_tokens_enrol_workers_that_are_listed_drained_retired_and_revoked()
    {
        var generated = await host.Send(new GenerateWorkerTokenCommand("rack", 30, "http://127.0.0.1:7733"));
        // The secret authenticates to an identity carrying the id of the token that was just
        // generated.
        var identity = await host.Send(new AuthenticateWorkerCommand(generated.Secret));
        Assert.Equal(generated.Id, identity.TokenId!.Value.Value);
        var node = WorkerNode.Register(identity.TokenId.Value, "box", ["linux"], 2, new(new HashSet<WorkerExecutionBackend>(), "linux", false));
        host.Workers.Rows.Add(node);

        await host.Send(new SetWorkerDrainCommand(node.Id, true));
        var worker = Assert.Single(await host.Query(new ListWorkersQuery()));
        // The worker is listed as a pairing-code worker under the token label "rack" and the node
        // name "box".
        Assert.Equal(("pairing-code", "rack", "box", true), (worker.Kind, worker.Label, worker.WorkerName, worker.Draining));
        // Retiring removes the node row, hides the worker from the default list and revokes its
        // token, so the secret no longer authenticates.
        await host.Send(new RetireWorkerCommand(node.Id));
        Assert.Empty(host.Workers.Rows);
        Assert.Empty(await host.Query(new ListWorkersQuery()));
        Assert.True(Assert.Single(await host.Query(new ListWorkersQuery(IncludeRevoked: true))).Revoked);
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Send(new AuthenticateWorkerCommand(generated.Secret)));

        // A null second argument is accepted here.
        var second = await host.Send(new GenerateWorkerTokenCommand("spare", null, "http://127.0.0.1:7733"));
        Assert.Equal(second.Id, (await host.Query(new AuthenticateWorkerTokenQuery(second.Secret))).TokenId!.Value.Value);
        await host.Send(new RevokeWorkerTokenCommand(new WorkerTokenId(second.Id)));
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new AuthenticateWorkerTokenQuery(second.Secret)));
        // With Admin off, listing workers is denied.
        host.Admin = false;
        await Assert.ThrowsAsync<AccessDeniedException>(() => host.Query(new ListWorkersQuery()));
    }

    [Fact]
    public async Task Project_variables_run_spend_and_commit_reasons_are_served()
    {
        await host.Send(new SetProjectVariableCommand(P, "API_URL", "https://api", false));
        await host.Send(new SetProjectVariableCommand(P, "TOKEN", "abcdefgh12", true));
        // A secret value that contains a space is refused.
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new SetProjectVariableCommand(P, "PIN", "12 34", true)));
        // The list hides the secret value as null, while the reveal query returns it.
        Assert.Equal([new("API_URL", false, "https://api"), new("TOKEN", true, null!)], await host.Query(new ListProjectVariablesQuery(P)));
        Assert.Equal("abcdefgh12", await host.Query(new RevealProjectVariableQuery(P, "TOKEN")));
        await host.Send(new DeleteProjectVariableCommand(P, "TOKEN"));
        Assert.Null(await host.Query(new RevealProjectVariableQuery(P, "TOKEN")));

        var run = await StartAsync();
        var settings = ProjectSettings.Create(P);
        // With a ceiling of 1000 and 900 spent, 100 remain and the item is expected at Warning.
        settings.SetItemTokenBudget(1000);
        host.Settings.Rows.Add(settings);
        var item = host.Jobs.Rows.First(j => j.RunId == run.Id).WorkItemId!.Value;
        host.Jobs.Spent[item] = 900;
        var spend = (await host.Query(new GetRunSpendQuery(run.Id)))!;
        var itemSpend = Assert.Single(spend.Items);
        Assert.Equal((900L, 1000L, 100L, SpendStatus.Warning), (spend.SpentTokens, itemSpend.CeilingTokens, itemSpend.RemainingTokens, itemSpend.Status));

        var sha = JobHost.GitFake.Sha('a');
        host.Git.Files["a.cs"] = "one\ntwo\nthree";
        host.Git.Blame.Add(new(sha, 1, 3));
        host.Reasons.Rows.Add(CommitReason.Create(P, sha, "a.cs", 2, 3, "guard the session", "coder", null, item, DateTimeOffset.UtcNow));
        host.Reasons.Rows.Add(CommitReason.Create(P, JobHost.GitFake.Sha('b'), "a.cs", 1, 1, "overwritten", "coder", null, null, DateTimeOffset.UtcNow.AddDays(-1)));
        var reasons = await host.Query(new GetCommitReasonsQuery(P, "main", "a.cs", 2, 2));
        Assert.Equal((true, "guard the session"), (reasons.HasRecordedReason, Assert.Single(reasons.Reasons).Reason));
        Assert.Equal("guard the session", (await host.Query(new GetLastCommitReasonQuery(P, "main", "a.cs")))!.Reason);
        // A file the git fake does not hold is refused.
        await Assert.ThrowsAsync<DomainException>(() => host.Query(new GetLastCommitReasonQuery(P, "main", "gone.cs")));
    }
}
