/*
 * Exercises the DevelopmentRun state machine. It covers which stage moves are allowed from which
 * stages, and pause, resume, cancel and fail on status. It also covers flagging for a human and
 * resuming, the once-only recording of merge and docs outcomes, and rollback. At reaches any stage
 * by flagging a new run and reactivating it into the wanted stage, so transition tests do not walk
 * the normal path.
 */
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Tests.Domain;

public class DevelopmentRunTests
{
    private static DevelopmentRun NewRun() =>
        DevelopmentRun.Create(new ProjectId("p1"), MilestoneId.New(), "main", "codon/m1", "user-1");

    /// <summary>
    /// A new run starts in Developing, AwaitingHuman is reached by flagging, and every other stage
    /// comes from Reactivate out of the flagged state.
    /// </summary>
    private static DevelopmentRun At(RunStage stage)
    {
        var run = NewRun();
        if (stage == RunStage.Developing) return run;
        run.FlagForHuman();
        if (stage != RunStage.AwaitingHuman) run.Reactivate(stage);
        return run;
    }

    /// <summary>
    /// Each row gives a starting stage, a move, and the stage expected after it, or null when the
    /// move must throw. For example, BeginDocs is allowed from Qa or Triage but not from
    /// Developing, and Reactivate throws from Qa.
    /// </summary>
    public static TheoryData<RunStage, Action<DevelopmentRun>, RunStage?> StageMoves => new()
    {
        { RunStage.Developing, r => r.BeginQa(), RunStage.Qa },
        { RunStage.Triage, r => r.BeginQa(), null },
        { RunStage.Qa, r => r.BeginTriage(), RunStage.Triage },
        { RunStage.Developing, r => r.BeginTriage(), null },
        { RunStage.Qa, r => r.BeginDocs(), RunStage.Docs },
        { RunStage.Triage, r => r.BeginDocs(), RunStage.Docs },
        { RunStage.Developing, r => r.BeginDocs(), null },
        { RunStage.Developing, r => r.MarkReadyToMerge(), RunStage.ReadyToMerge },
        { RunStage.Merging, r => r.MarkReadyToMerge(), null },
        { RunStage.ReadyToMerge, r => r.BeginMerge(), RunStage.Merging },
        { RunStage.Docs, r => r.BeginMerge(), null },
        { RunStage.Qa, r => r.Reactivate(RunStage.Docs), null },
    };

    [Theory]
    [MemberData(nameof(StageMoves))]
    public void Stage_moves_only_from_their_source_stages(RunStage from, Action<DevelopmentRun> move, RunStage? to)
    {
        var run = At(from);
        var error = Record.Exception(() => move(run));
        // A null target means a refusal, and a refused move must leave the stage where it was.
        Assert.Equal(to is null, error is DomainException);
        Assert.Equal(to ?? from, run.Stage);
    }

    [Fact]
    public void Pause_and_resume_need_a_running_then_paused_run_and_cancel_leaves_a_finished_run()
    {
        var run = At(RunStage.Qa);
        // Pause throws until MarkRunning, and Resume throws unless the run is paused.
        Assert.Throws<DomainException>(run.Pause);
        run.MarkRunning();
        Assert.Throws<DomainException>(run.Resume);
        run.Pause();
        Assert.Equal((RunStatus.Paused, RunStage.Qa), (run.Status, run.Stage));
        run.Resume();
        // Cancel on a failed run is accepted but leaves the status at Failed.
        run.Fail();
        run.Cancel();
        Assert.Equal(RunStatus.Failed, run.Status);
    }

    [Fact]
    public void Flag_is_idempotent_and_resume_returns_to_the_flagged_stage()
    {
        var run = At(RunStage.Triage);
        // The second flag is ignored: FlaggedFrom and FlagReason keep the first call's values.
        run.FlagForHuman("loop too long");
        run.FlagForHuman("second");
        Assert.Equal((RunStage.Triage, "loop too long"), (run.FlaggedFrom, run.FlagReason));
        // AwaitingHuman cannot be a Reactivate target.
        Assert.Throws<DomainException>(() => run.Reactivate(RunStage.AwaitingHuman));
        run.ResumeFromFlag();
        Assert.Equal(RunStage.Triage, run.Stage);
        Assert.Null(run.FlaggedFrom);
        Assert.Null(run.FlagReason);
        // Resuming clears the flag, so a second resume throws.
        Assert.Throws<DomainException>(run.ResumeFromFlag);
        // Each call returns the run to Developing, and two calls leave QaRound at 2.
        run.ReturnToDevelopment();
        run.ReturnToDevelopment();
        Assert.Equal((2, RunStage.Developing), (run.QaRound, run.Stage));
    }

    [Fact]
    public void Merge_and_docs_outcomes_are_recorded_once_and_docs_pages_are_capped()
    {
        var run = NewRun();
        // A blank merge sha is refused.
        Assert.Throws<DomainException>(() => run.RecordMergeOutcome(" ", "b", "i"));
        run.RecordMergeOutcome("m1", "b1", "i1");
        // A second record is ignored rather than refused, even with empty values that would fail
        // on the first record, and the first values stay.
        run.RecordMergeOutcome("", "", "");
        Assert.Equal(("m1", "b1", "i1"), (run.MergedCommitSha, run.BaseShaBeforeMerge, run.MergedIntegrationSha));
        // Of these 25 pages, only the first DocsTouchedPageCap are kept, in order.
        var pages = Enumerable.Range(0, 25).Select(i => new DocsTouchedPage(Guid.NewGuid(), $"P{i}", $"p{i}")).ToList();
        run.RecordDocsOutcome(true, pages, null);
        // A later docs outcome is ignored, so the first success stands.
        run.RecordDocsOutcome(false, null, "late");
        Assert.Equal(("Succeeded", null), (run.DocsOutcome, run.DocsFailureReason));
        Assert.Equal(pages.Take(DevelopmentRun.DocsTouchedPageCap), run.DocsTouchedPages!);
    }

    /// <summary>
    /// Reasons are trimmed before the 500-character limit applies, so 500 characters with padding
    /// pass, while 501 throw and record no outcome. A reason of whitespace alone is stored as null
    /// with the outcome still Failed.
    /// </summary>
    public static TheoryData<string, string?, bool> FailureReasons => new()
    {
        { "  broke  ", "broke", true },
        { "   ", null, true },
        { $"  {new string('r', 500)}  ", new string('r', 500), true },
        { new string('r', 501), null, false },
    };

    [Theory]
    [MemberData(nameof(FailureReasons))]
    public void Docs_failure_trims_its_reason_drops_a_blank_one_and_caps_it(string reason, string? stored, bool accepted)
    {
        var run = NewRun();
        var error = Record.Exception(() => run.RecordDocsOutcome(false, null, reason));
        Assert.Equal(accepted, error is null);
        Assert.Equal((accepted ? "Failed" : null, stored), (run.DocsOutcome, run.DocsFailureReason));
    }

    /// <summary>
    /// A live run and a run finished without a merge are refused. A cancelled run with a merge is
    /// allowed. A completed run that has already begun a rollback is refused a second one.
    /// </summary>
    public static TheoryData<string, Action<DevelopmentRun>, bool> Rollbacks => new()
    {
        { "live run", r => r.RecordMergeOutcome("m", "b", "i"), false },
        { "no merge recorded", r => r.Complete(), false },
        { "cancelled with merge", r => { r.RecordMergeOutcome("m", "b", "i"); r.Cancel(); }, true },
        { "already rolled back", r => { r.RecordMergeOutcome("m", "b", "i"); r.Complete(); r.BeginRollback(); }, false },
    };

    [Theory]
    [MemberData(nameof(Rollbacks))]
    public void Rollback_needs_a_finished_run_with_a_merge(string setup, Action<DevelopmentRun> arrange, bool allowed)
    {
        var run = NewRun();
        arrange(run);
        var error = Record.Exception(run.BeginRollback);
        // Allowed rows must also leave the run RolledBack, and the setup text names a failing row.
        Assert.True(allowed ? error is null && run.Status == RunStatus.RolledBack : error is DomainException, setup);
    }
}
