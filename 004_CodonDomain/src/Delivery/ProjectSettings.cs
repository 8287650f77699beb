using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// Per-project configuration (spec sections 27 and Q59): execution policy — parallelism, review
/// rounds, desktop environment and browser automation (off by default) — and the pipeline's
/// policy knobs — auto-merge and the documentation pass (both on by default). Autopilot (spec 1.6):
/// whether the runner keeps dispatching assistant turns on its own when nothing is waiting on a
/// human — and how many consecutive such turns it may spend on one job before giving up and asking
/// a person to look, so an assistant that can neither finish the job nor honestly ask a question
/// can't spin forever on its own. An absent value means "inherit from global configuration" for
/// the parallelism/review/autopilot knobs, and <i>on</i> for <see cref="AutoMilestoneMerge"/> and
/// <see cref="DocsPass"/>; the rows themselves are only touched when someone changes these
/// settings.
/// </summary>
public sealed class ProjectSettings : IProjectScoped
{
    /// <summary>
    /// Private so new rows come through Create, which turns on the on-by-default flags.
    /// </summary>
    private ProjectSettings() { }

    public ProjectId ProjectId { get; private init; }

    /// <summary>
    /// Null means inherit the global setting; the setter only stores null or a value of at least 1.
    /// </summary>
    public int? MaxParallelJobs { get; private set; }

    public int? MaxReviewRounds { get; private set; }

    /// <summary>
    /// Both switches start false for a new project and have no global fallback.
    /// </summary>
    public bool DesktopEnvironment { get; private set; }

    public bool BrowserAutomation { get; private set; }

    /// <summary>
    /// Milestone→main (spec section 25, item 6): <i>on</i> opens a real pull request the moment a
    /// milestone's last item merges — the same thing the <c>request_milestone_pr</c> builtin does —
    /// rather than leaving <c>main</c>-bound integration work waiting on a person. Off keeps every
    /// merge into <c>main</c> behind approval, for projects that want integration gated the way
    /// project-level delivery is gated by <see cref="Project.RequireDeliveryApproval"/>.
    /// </summary>
    public bool AutoMilestoneMerge { get; private set; }

    /// <summary>
    /// The documentation pass (spec section 24): <i>on</i> dispatches one on a clean
    /// <c>main</c>-bound base as soon as an integrated change could have left docs stale — on a
    /// merge of a sufficiently large milestone item, or on a merge into <c>main</c> — before
    /// milestone→<c>main</c> review. Off relies on item coders keeping their own docs current and
    /// on milestone→<c>main</c> review flagging what isn't, for projects whose conventions make the
    /// standing pass redundant or unwanted.
    /// </summary>
    public bool DocsPass { get; private set; }

    /// <summary>
    /// Debug verification rounds a job may run (spec section 25, item 7): the most consecutive
    /// <see cref="VerificationPhase.QaVerification"/> a job can enter before <i>Awaiting initial
    /// request</i> escalates with a notification, so a stale drill the system text no longer
    /// covers, or a target the assistant honestly can't reach, settles into a human question
    /// instead of looping on its own forever. Null uses the global
    /// <see cref="GlobalSettings.DefaultMaxQaRounds"/> (itself nullable — null means no cap).
    /// </summary>
    public int? MaxQaRounds { get; private set; }

    /// <summary>
    /// The per-item completion-token budget (spec section 25, item 12) this project's coder turns
    /// run against: a job whose coder turns complete with more total tokens than this — past the
    /// initial turn and any one repair — is rejected as failed, so a stuck item stops spending
    /// automatically instead of cycling forever. Null is unlimited.
    /// </summary>
    public int? ItemTokenBudget { get; private set; }

    /// <summary>
    /// One review's completion-token budget (spec section 25, item 12).
    /// </summary>
    public int? ReviewTokenBudget { get; private set; }

    /// <summary>
    /// One milestone→<c>main</c> repair's completion-token budget (spec section 25, item 12).
    /// </summary>
    public int? MilestoneTokenBudget { get; private set; }

    /// <summary>
    /// The durable multi-run plan for long or open-ended work (spec section 34.3). Agents read and
    /// reprioritize it across restarts; no background invocation proceeds without a human at the
    /// keyboard.
    /// </summary>
    public string? LongTermPlan { get; private set; }

    /// <summary>
    /// The fallback model for this project's pipeline turns: the coder, reviewer and QA role's
    /// own override (below) wins when set, because those roles each judge differently (spec
    /// section 35.1's per-role ordering).
    /// </summary>
    public string? Model { get; private set; }

    /// <summary>
    /// Model override for the coder turn (coding, rebase repair, PR reconciliation).
    /// </summary>
    public string? CoderModel { get; private set; }

    /// <summary>
    /// Model override for the reviewer.
    /// </summary>
    public string? ReviewerModel { get; private set; }

    /// <summary>
    /// Model override for debug QA verification rounds.
    /// </summary>
    public string? QaModel { get; private set; }

    /// <summary>
    /// Whether autopilot (spec 1.6) is on for this project: the runner dispatches an unsupervised
    /// assistant turn
    /// on every idle job (<see cref="Job.NeedsAgentTurn"/>) when the user isn't actively driving it,
    /// until the assistant states it has finished (<see cref="AssistantCompletion.Done"/>) or asks
    /// a question (<see cref="AssistantCompletion.Question"/>) — both of which hand the run back
    /// to a person. Off never dispatches unsupervised; a person posting to the job's conversation,
    /// or any state change that puts the job's own next transition in their court, pauses it (not
    /// this flag) until they click Autopilot again.
    /// </summary>
    public bool Autopilot { get; private set; }

    /// <summary>
    /// The cap that AutopilotIterations is measured against. Like the other counts set through
    /// Positive, it is either null or at least 1.
    /// </summary>
    public int? AutopilotMaxIterations { get; private set; }

    /// <summary>
    /// How many unsupervised assistant turns autopilot has spent on the current job since
    /// something reset it (a job starting, finishing or being removed, a human message, any
    /// pipeline hand-off). Bounded by <see cref="AutopilotMaxIterations"/>: without a cap an
    /// assistant that can neither finish the job nor honestly stop could run forever, since a turn
    /// that hits neither <c>task_tool_complete_task</c> nor <c>task_tool_ask</c> keeps the job
    /// exactly where it was.
    /// </summary>
    public int AutopilotIterations { get; private set; }

    /// <summary>
    /// The most screenshots one job retains (spec 1.19) — captured and assistant-chosen alike:
    /// capturing another deletes the earliest-created one, never pins one blindly.
    /// <see cref="EffectiveScreenshotLimit"/> falls back to the global default when this is unset.
    /// </summary>
    public int? ScreenshotLimit { get; private set; }

    /// <summary>
    /// Whether the assistant gets <c>MANAGE_REPORT</c> (spec 1.12) — the built-in Reports tab — when
    /// composing its prompt context: off by default so a new project's assistant doesn't start
    /// reaching for reports it can't yet be told anything about.
    /// </summary>
    public bool AssistantToolReportAccess { get; private set; }

    /// <summary>
    /// Only the two policy flags start on. Every numeric and model override starts null (inherit),
    /// every other switch starts false, and AutopilotIterations starts at 0.
    /// </summary>
    public static ProjectSettings Create(ProjectId projectId) =>
        new() { ProjectId = projectId, AutoMilestoneMerge = DefaultAutoMilestoneMerge, DocsPass = DefaultDocsPass };

    /// <summary>The per-job screenshot cap a project without its own override gets (spec 1.19).</summary>
    public const int DefaultScreenshotLimit = 32;

    /// <summary>Milestone→<c>main</c> auto-merge is on for a new project (spec section 25, item 6).</summary>
    public const bool DefaultAutoMilestoneMerge = true;

    /// <summary>The documentation pass is on for a new project (spec section 24).</summary>
    public const bool DefaultDocsPass = true;

    /// <summary>
    /// Null clears the override back to the global value. Zero or a negative number throws rather
    /// than meaning "no limit".
    /// </summary>
    public void SetMaxParallelJobs(int? maxParallelJobs) => MaxParallelJobs = Positive(maxParallelJobs, "Max parallel jobs");

    public void SetMaxReviewRounds(int? maxReviewRounds) => MaxReviewRounds = Positive(maxReviewRounds, "Max review rounds");

    public void SetDesktopEnvironment(bool enabled) => DesktopEnvironment = enabled;

    public void SetBrowserAutomation(bool enabled) => BrowserAutomation = enabled;

    public void SetAutoMilestoneMerge(bool enabled) => AutoMilestoneMerge = enabled;

    public void SetDocsPass(bool enabled) => DocsPass = enabled;

    public void SetMaxQaRounds(int? maxQaRounds) => MaxQaRounds = Positive(maxQaRounds, "Max QA rounds");

    public void SetItemTokenBudget(int? tokenBudget) => ItemTokenBudget = Positive(tokenBudget, "Item token budget");

    public void SetReviewTokenBudget(int? tokenBudget) => ReviewTokenBudget = Positive(tokenBudget, "Review token budget");

    public void SetMilestoneTokenBudget(int? tokenBudget) =>
        MilestoneTokenBudget = Positive(tokenBudget, "Milestone token budget");

    /// <summary>
    /// Whitespace-only text clears the plan. Unlike model ids, the plan has no length cap.
    /// </summary>
    public void SetLongTermPlan(string? plan) => LongTermPlan = TrimToNull(plan);

    /// <summary>
    /// A blank id clears this fallback. The role overrides below are cleared the same way and defer
    /// to this value when they are null.
    /// </summary>
    public void SetModel(string? model) => Model = ModelId(model, nameof(Model));

    public void SetCoderModel(string? model) => CoderModel = ModelId(model, nameof(CoderModel));

    public void SetReviewerModel(string? model) => ReviewerModel = ModelId(model, nameof(ReviewerModel));

    public void SetQaModel(string? model) => QaModel = ModelId(model, nameof(QaModel));

    public void SetAutopilot(bool enabled)
    {
        // Restarting from off should not immediately bill the cap accumulated by an unrelated earlier run.
        if (enabled && !Autopilot) AutopilotIterations = 0;
        // Assigned only after the check, because setting Autopilot first would make the reset
        // condition always false. Turning autopilot off, or enabling it while it is already on,
        // leaves the count untouched.
        Autopilot = enabled;
    }

    public void SetAutopilotMaxIterations(int? maxIterations) =>
        AutopilotMaxIterations = Positive(maxIterations, "Autopilot max iterations");

    /// <summary>
    /// Null falls back to DefaultScreenshotLimit, so clearing the override gives a cap of 32, never
    /// an unlimited one.
    /// </summary>
    public void SetScreenshotLimit(int? limit) => ScreenshotLimit = Positive(limit, "Screenshot limit");

    public void SetAssistantToolReportAccess(bool enabled) => AssistantToolReportAccess = enabled;

    /// <summary>This project's per-job screenshot cap, falling back to <see cref="DefaultScreenshotLimit"/>.</summary>
    public int EffectiveScreenshotLimit => ScreenshotLimit ?? DefaultScreenshotLimit;

    /// <summary>
    /// Counts one unsupervised assistant turn against the current job's autopilot budget (spec 1.6).
    /// </summary>
    public void CountAutopilotIteration() => AutopilotIterations++;

    /// <summary>
    /// Resets the autopilot iteration count for a fresh job/answer; autopilot itself stays
    /// switched on.
    /// </summary>
    public void ResetAutopilotIterations() => AutopilotIterations = 0;

    /// <summary>
    /// Zero and negative requests are rejected — they would be plain defect-creation rather than an
    /// intentional "no limit" (that is what setting the value back to null is for) — but an explicit
    /// null is still <see cref="DomainException"/>-free so the CLI can clear an override.
    /// </summary>
    private static int? Positive(int? value, string label) =>
        value is null or >= 1 ? value : throw new DomainException(label + " must be at least 1.");

    /// <summary>
    /// Example: "  " becomes null, " m:1 " becomes "m:1", and an id still over 200 characters after
    /// trimming throws.
    /// </summary>
    private static string? ModelId(string? value, string name)
    {
        // Model ids have a broad, growing vocabulary (dots, colons, slashes, dates), so unlike config entries
        // they are not pinned — only bounded, so a blank or runaway value can't be stored.
        var trimmed = TrimToNull(value);
        Guard.MaximumLength(trimmed, name, 200);
        return trimmed;
    }

    private static string? TrimToNull(string? value)
    {
        // Trimmed before the emptiness test, so null and whitespace-only input both end up null.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
