using Codon.Application.Abstractions;
using Codon.Application.Access;
using Codon.Application.Delivery;
using Codon.Application.Planning;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Planning;

namespace Codon.Tests.Application.Jobs;

public class DeliveryJobTests
{
    private readonly JobHost host = new();
    private static readonly ProjectId P = JobHost.Project;

    private async Task<DevelopmentRun> StartAsync()
    {
        var milestone = new MilestoneId(await host.Send(new CreateMilestoneCommand(P, "Login flow", null, null, null, null, [])));
        foreach (var title in new[] { "Form", "Session" })
        {
            var item = await host.Send(new CreateWorkItemCommand(P, title, "", WorkItemType.Task, Priority.None));
            await host.Send(new AssignWorkItemToMilestoneCommand(new WorkItemId(item), milestone));
        }
        var run = await host.Send(new StartMilestoneDevelopmentCommand(P, milestone));
        return host.Runs.Rows.Single(r => r.Id.Value == run);
    }

    [Fact]
    public async Task Milestone_development_starts_a_run_whose_jobs_take_review_entries_models_and_approvals()
    {
        var run = await StartAsync();
        Assert.Equal("main", host.Git.Branches[^1].From);
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new StartMilestoneDevelopmentCommand(P, run.MilestoneId)));

        var view = (await host.Query(new GetDevelopmentRunQuery(run.Id)))!;
        Assert.Equal(("Login flow", "Running", 2), (view.MilestoneTitle, view.Status, view.Jobs.Count));
        var job = new JobId(view.Jobs[0].Id);

        await host.Send(new PostReviewEntryCommand(P, job, ReviewPostChannel.Review, ReviewEntryKind.Flag, "a.cs", 3, 4, "null check"));
        var entry = Assert.Single(await host.Query(new GetJobReviewQuery(job)));
        Assert.Equal(("Human", "Flag", "a.cs"), (entry.Author, entry.Kind, entry.File));
        var posted = Assert.Single(await host.Query(new GetJobEventsQuery(job, 0)));
        Assert.Equal(("flag", "a.cs:3-4"), (posted.Kind, posted.Text));

        var model = await host.Send(new SetJobModelCommand(P, job, " gpt-x "));
        Assert.Equal(("gpt-x", false), (model.LlmModelOverride, model.ApprovalPending));

        host.Approvals.Rows.Add(JobApproval.Create(P, job, "req-1", ApprovalKind.Host, "run npm install", null));
        var decided = await host.Send(new DecideJobApprovalCommand(P, job, "req-1", true));
        Assert.Equal(("Approved", "alice"), (decided.Status, decided.DecidedBy));
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new DecideJobApprovalCommand(P, job, "req-1", false)));
        await Assert.ThrowsAsync<NotFoundException>(() => host.Send(new DecideJobApprovalCommand(P, job, "req-2", false)));
    }

    [Fact]
    public async Task A_merged_run_is_previewed_and_rolled_back_and_a_running_one_retried_and_cancelled()
    {
        var run = await StartAsync();
        run.MarkReadyToMerge();
        await host.Send(new MergeMilestoneCommand(run.Id));
        Assert.Equal(RunStage.Merging, run.Stage);
        Assert.Contains(host.Jobs.Rows, j => j.RunId == run.Id && j.Kind == JobKind.MilestoneMerge);

        var git = host.Git;
        git.Commit('b', "base", null, "a.cs");
        git.Commit('c', "login form", 'b', "a.cs");
        git.Commit('d', "merge login flow", 'b', "a.cs");
        git.Commit('e', "hotfix", 'd', "a.cs");
        run.RecordMergeOutcome(JobHost.GitFake.Sha('d'), JobHost.GitFake.Sha('b'), JobHost.GitFake.Sha('c'));
        run.Complete();
        var preview = (await host.Query(new GetRunRollbackPreviewQuery(run.Id))).Value!;
        Assert.Equal(("merge login flow", true, false), (preview.Merge!.Subject, preview.MergeCommitOnBase, preview.CleanRevertLikely));
        Assert.Equal(["login form"], preview.BroughtInCommits!.Select(c => c.Title));
        Assert.Equal(["hotfix"], preview.ConflictRiskCommits!.Select(c => c.Title));

        await Assert.ThrowsAsync<DomainException>(() => host.Send(new RollbackMilestoneCommand(run.Id, " ")));
        await host.Send(new RollbackMilestoneCommand(run.Id, "broke login"));
        Assert.Equal(RunStatus.RolledBack, run.Status);
        Assert.Equal("broke login", host.Rollbacks.Rows.Single().Reason);
        Assert.Contains(host.Jobs.Rows, j => j.RunId == run.Id && j.Kind == JobKind.MilestoneRevert);

        var second = await StartAsync();
        var failed = host.Jobs.Rows.First(j => j.RunId == second.Id);
        failed.Assign(new WorkerNodeId(Guid.NewGuid()), "b1");
        failed.MarkRunning();
        failed.Fail();
        await host.Send(new RetryJobCommand(failed.Id));
        second.FlagForHuman("stuck");
        await host.Send(new RetryMilestoneCommand(second.Id));
        Assert.Equal((JobStatus.Pending, RunStage.Developing), (failed.Status, second.Stage));

        await host.Send(new CancelDevelopmentRunCommand(second.Id));
        Assert.Equal(RunStatus.Cancelled, second.Status);
        Assert.All(host.Jobs.Rows.Where(j => j.RunId == second.Id), j => Assert.Equal(JobStatus.Cancelled, j.Status));
        Assert.Contains("SignalRunOutcomeAsync", host.Notices);
        await Assert.ThrowsAsync<DomainException>(() => host.Send(new CancelDevelopmentRunCommand(second.Id)));
    }
}
