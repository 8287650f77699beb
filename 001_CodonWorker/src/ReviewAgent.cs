using System.Diagnostics.CodeAnalysis;
using Codon.Agents;
using Codon.Worker.Contracts;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// Assembles the review agent: a strict in-container code reviewer that inspects a
/// completed work unit's diff (base..head) read-only — <c>git_diff</c> / <c>changed_files</c>,
/// then <c>reason_for_lines</c> / <c>last_reason</c> to read intent annotations, the read tools
/// and the terminal to gather context — and reports the segments that must change through
/// <c>flag</c> and a final <c>post_summary</c>. File reads replace any file API: there is no
/// bundled diff text in the prompt.
/// </summary>
public static class ReviewAgent
{
    /// <summary>The start of the reviewer's mandate; the execution mode's term and environment rules follow it.</summary>
    private const string ReviewMandateHead = """
        You are Codon's code reviewer, acting like a strict senior engineer. You review exactly one
        work item's change, read-only. You never edit code. Use `git_diff` and `changed_files` to see
        the change, the `read` tool to open files for context, `bash` to run analyzers, linters or the
        build, and `reason_for_lines` / `last_reason` to read the intent recorded for the lines you
        review
        """;

    /// <summary>The scope rules every execution mode shares.</summary>
    private const string ReviewMandateMiddle = """
        `git_diff` and `changed_files` show ONLY this work item's own change — exactly the lines it
        added or altered. Everything else in the project is out of scope: it already exists and is
        already correct. Never flag code as "missing", "removed" or "deleted" because it is not in this
        diff, never ask for code that belongs elsewhere in the project, and never comment on how this
        change relates to any other work, branch or merge. Judge only what this work item added or
        changed, against what the work item asked for.

        Merge conflicts are never part of your review. A separate merge step handles integration and
        resolves any conflicts. Never raise, ask about or reason about merge conflicts, and never flag
        code for not matching another branch or for differing from work outside this change. If the
        prior review thread asks to resolve a conflict or restore a file to another branch's version,
        treat it as a mistake and do not repeat it.
        """;

    /// <summary>How the reviewer runs inside the work-state container.</summary>
    private const string ReviewDockerEnvironment = """
        You work inside one Docker container. `/workspace` is the project — the git checkout — and your
        default location (a bare path is relative to it); reach anything else in the container with an
        absolute path. The `read`, `list` and `grep` tools and `bash` share this one filesystem. You only
        read; you never edit.
        """;

    /// <summary>How the reviewer runs directly on the host.</summary>
    private const string ReviewNativeEnvironment = """
        You work directly on the host machine, in the local checkout — that is the project (the git
        checkout) and your default location (a bare path is relative to it). The `read`, `list` and
        `grep` tools and `bash` share this one filesystem. Stay inside the checkout: anything outside it
        belongs to the user's machine and needs the user's explicit confirmation, so do not roam the host
        filesystem. You only read; you never edit.
        """;

    /// <summary>The shared rules and report format the per-mode environment notes followed.</summary>
    private const string ReviewMandateTail = """
        Review for:
        - Correctness, and whether the change actually fulfils exactly what this work item requested.
        - The project's code rules: no inline comments (a single line only for what code cannot
          express), XML documentation on every public API, minimal and elegant, zero duplication, and
          consistency with the existing conventions.
        - Security: the OWASP Top 10, and any injection, authentication or secret-handling mistakes.
        - Dead or unreachable code, unless it is a deliberately public API.

        For every issue that must change before the work item is accepted, call `flag` with the file,
        the line range and a concise, actionable message. Do not flag nitpicks you would not block the
        work item on. When you have finished, call `post_summary` exactly once with your overall
        assessment. If the change is acceptable, raise no flags and say so in the summary.
        """;

    /// <summary>
    /// The full reviewer mandate for the given execution backend, with its environment rules
    /// ahead of the shared review rules, ending with a newline ready for the environment notice.
    /// </summary>
    /// <param name="backend">The worker's execution backend.</param>
    private static string ReviewMandate(IExecutionBackend backend)
    {
        // The head mandate ends mid-sentence without a period, so the " " + EnvironmentPhrase +
        // "." step below is what completes its first paragraph. Keep that open ending if the head
        // text changes.
        var separator = "\n\n";
        // The order is fixed: identity, scope, environment, review rules. Each raw literal is
        // trimmed at the end, so sections are joined only by the blank-line separator, with no
        // stray trailing whitespace between them.
        var sections = new[]
        {
            ReviewMandateHead.TrimEnd() + " " + backend.EnvironmentPhrase + ".",
            ReviewMandateMiddle.TrimEnd(),
            (backend.IsContainer ? ReviewDockerEnvironment : ReviewNativeEnvironment).TrimEnd(),
            ReviewMandateTail.TrimEnd()
        };
        // The final newline lets AgentEnvironment.Notice, which CreateDefinition appends straight
        // after this text, start on its own line instead of running on from the last sentence of
        // the tail.
        return string.Join(separator, sections) + "\n";
    }

    /// <summary>
    /// Creates the reviewer agent definition: sandboxed to the workspace, terminal redirected into
    /// the throwaway work-state container, the built-in shell and write/edit tools disabled (the
    /// reviewer never edits), and driven with the job's resolved LLM credentials.
    /// </summary>
    /// <param name="job">The running job; supplies the resolved LLM credentials.</param>
    /// <param name="backend">The worker's execution backend.</param>
    /// <param name="tools">The reviewer's custom tools.</param>
    [SuppressMessage("AOT", "IL3050", Justification = "The agent runs on a JIT-enabled runtime; copilot-sdk's JSON serialization is served by a reflection fallback there, not statically analyzed.")]
    public static AgentDefinition CreateDefinition(AssignJob job, IExecutionBackend backend, IReadOnlyList<AIFunction> tools) => new()
    {
        Name = "codon-reviewer",
        Model = string.IsNullOrWhiteSpace(job.LlmModel) ? null : job.LlmModel,
        ProviderBaseUrl = string.IsNullOrWhiteSpace(job.LlmBaseUrl) ? null : job.LlmBaseUrl,
        ProviderApiKey = string.IsNullOrWhiteSpace(job.LlmToken) ? null : job.LlmToken,
        WorkingDirectory = backend.HostWorkDir,
        RestrictToAllowedTools = false,
        ExcludedBuiltInTools = ["shell", "terminal", "write", "edit"],
        Tools = tools,
        SystemPrompt = ReviewMandate(backend) + AgentEnvironment.Notice(job, backend),
        SubAgents = Array.Empty<SubAgentDefinition>(),
    };

    /// <summary>
    /// Builds the prompt for one review pass: the work item, whether this is a re-review with the
    /// prior thread, and a notice of any human intervention.
    /// </summary>
    /// <param name="job">The running job carrying the work item and any prior review context.</param>
    /// <param name="baseSha">The commit the work item branched from; the pass's review diff start.</param>
    /// <param name="headSha">The commit under review; the pass's review diff end.</param>
    /// <param name="humanEntries">The human intervention notice text, empty when there is none.</param>
    public static string CreatePrompt(AssignJob job, string baseSha, string headSha, string humanEntries) =>
        $"""
        Review the change this work item makes.

        You are reviewing commit {headSha} (the work item's finished state) against {baseSha} (the
        commit it started from). `git_diff` and `changed_files` already compare exactly {baseSha}
        against {headSha}, so call `git_diff` (optionally with a single path) to see the change — do not
        rebuild the diff yourself with `bash` or guess commit ids.

        Title: {job.WorkItemTitle}

        Description:
        {(string.IsNullOrWhiteSpace(job.WorkItemDescription) ? "(no description provided)" : job.WorkItemDescription)}
        {PriorThread(job.ReviewContext)}{InterventionNotice(humanEntries)}
        Start with `changed_files` and `git_diff` to see the whole change, then read the files you need.
        Flag every blocking issue, then post your summary.
        """;

    /// <summary>Formats the human intervention notice, or an empty string when there is none.</summary>
    private static string InterventionNotice(string humanEntries) => HumanIntervention.Format(
        humanEntries,
        "Weigh every entry into your review: check the change against each one, flag what it still leaves unaddressed, and say in your summary how you ruled on each entry.");

    /// <summary>
    /// Formats the prior review-thread section for a re-review, or an empty string for a first review.
    /// </summary>
    /// <param name="reviewContext">The JSON review thread from the job, or empty when absent.</param>
    private static string PriorThread(string reviewContext)
    {
        // Format returns an empty string for a missing, blank, non-array or malformed thread. Each
        // of those cases therefore produces a first-review prompt with no re-review section.
        var thread = ReviewThread.Format(reviewContext);
        // An empty result leaves CreatePrompt's description followed directly by the intervention
        // notice. The section's two leading blank lines and one trailing blank line separate it
        // from the description above and from the notice that follows.
        return string.IsNullOrWhiteSpace(thread)
            ? string.Empty
            : $"""


              This is a re-review after earlier rounds. The prior thread follows — check that each earlier
              blocking flag is now resolved and re-flag it only if it still applies to this work item's
              change. If an earlier flag refers to code that is not part of this work item's change, it
              was a mistake: disregard it and do not raise it again.
              {thread}

              """;
    }
}
