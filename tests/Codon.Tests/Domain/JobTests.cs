using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Tests.Domain;

public class JobTests
{
    private static Job NewJob() =>
        Job.Create(new ProjectId("p1"), DevelopmentRunId.New(), WorkItemId.New(), JobKind.Implement, 0);

    /// <summary>
    /// The steps, in order, that take a new job to Running.
    /// </summary>
    private static Job Running()
    {
        var job = NewJob();
        job.Assign(WorkerNodeId.New(), "feat/1-item");
        job.SetLlmToken("hash");
        job.SetLlmModel("model");
        job.MarkRunning();
        return job;
    }

    [Fact]
    public void Implement_review_merge_loop_keeps_the_branch_and_clears_the_claim()
    {
        var job = Running();
        // Moving to review puts the job back to Pending and drops the worker, token and model, but
        // keeps the branch.
        job.AdvanceToReview();
        Assert.Equal((JobStatus.Pending, JobPhase.Reviewing, "feat/1-item", null, null, null),
            (job.Status, job.Phase, job.Branch, job.AssignedWorkerId, job.LlmTokenHash, job.LlmModel));
        // Requesting changes counts a review round and goes back to Implementing.
        job.RequestChanges();
        Assert.Equal((1, JobPhase.Implementing), (job.ReviewRound, job.Phase));
        job.AdvanceToReview();
        job.AdvanceToMerge();
        Assert.Equal(JobPhase.Merging, job.Phase);
    }

    /// <summary>
    /// Each step starts from a new, unassigned Pending job.
    /// </summary>
    public static TheoryData<string, Action<Job>> Guarded => new()
    {
        { "assign twice", j => { j.Assign(WorkerNodeId.New(), "b"); j.Assign(WorkerNodeId.New(), "b"); } },
        { "token before assign", j => j.SetLlmToken("h") },
        { "model before assign", j => j.SetLlmModel("m") },
        { "run before assign", j => j.MarkRunning() },
        { "reissue when not running", j => j.ReissueLlmToken("h", "m") },
        { "retry when not failed", j => j.Retry() },
        { "request changes while implementing", j => j.RequestChanges() },
        { "merge while implementing", j => j.AdvanceToMerge() },
        { "review twice", j => { j.AdvanceToReview(); j.AdvanceToReview(); } },
        { "finish twice", j => { j.Succeed(); j.Cancel(); } },
        { "override after success", j => { j.NoChanges(); j.SetLlmModelOverride("m"); } },
        { "clear override after needs-review", j => { j.NeedsReview(); j.ClearLlmModelOverride(); } },
    };

    [Theory]
    [MemberData(nameof(Guarded))]
    public void Out_of_order_steps_are_refused(string step, Action<Job> act) =>
        Assert.True(Record.Exception(() => act(NewJob())) is DomainException, step);

    [Fact]
    public void Fail_counts_an_attempt_and_retry_requeues_keeping_the_override()
    {
        var job = Running();
        // Failing drops the token hash but keeps the model.
        job.Fail();
        Assert.Equal(("model", null), (job.LlmModel, job.LlmTokenHash));
        // A failed job still takes an override, but cannot fail again.
        job.SetLlmModelOverride("pinned");
        Assert.Throws<DomainException>(job.Fail);
        // Retry requeues, clears the completion and worker, and keeps the pinned override. The one
        // failure counts as one attempt.
        job.Retry();
        Assert.Equal((JobStatus.Pending, null, null, "pinned", 1),
            (job.Status, job.CompletedAt, job.AssignedWorkerId, job.LlmModelOverride, job.Attempts));
    }

    public static TheoryData<string, Action<Job>, bool> Stops => new()
    {
        { "interrupt while implementing", j => j.Interrupt(), true },
        { "interrupt while reviewing", j => { j.AdvanceToReview(); j.Assign(WorkerNodeId.New(), "b"); j.Interrupt(); }, false },
        { "requeue", j => j.Requeue(), false },
    };

    [Theory]
    [MemberData(nameof(Stops))]
    public void Only_an_interrupt_while_implementing_marks_the_job_interrupted(string stop, Action<Job> act, bool interrupted)
    {
        var job = Running();
        act(job);
        // Every stop puts the job back to Pending with no worker or token. Only the interrupted
        // flag differs.
        Assert.True((JobStatus.Pending, null, null, interrupted) == (job.Status, job.AssignedWorkerId, job.LlmTokenHash, job.WasInterrupted), stop);
    }

    [Fact]
    public void Docs_job_starts_running_and_rotates_its_token_and_a_finished_job_stays_put()
    {
        // A docs job starts running with its token and model, so it can reissue without being
        // assigned.
        var job = Job.CreateDocs(new ProjectId("p1"), DevelopmentRunId.New(), 0, "h1", "m1");
        Assert.True(job.CanUseProxy);
        job.ReissueLlmToken("h2", "m2");
        Assert.Equal(("h2", "m2"), (job.LlmTokenHash, job.LlmModel));
        job.Succeed();
        // Requeue and Interrupt on a finished job are ignored. Success has already cleared the
        // token.
        job.Requeue();
        job.Interrupt();
        Assert.Equal((JobStatus.Succeeded, null), (job.Status, job.LlmTokenHash));
        Assert.Throws<DomainException>(() => job.ReissueLlmToken("h3", "m3"));
    }
}
