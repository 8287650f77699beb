/*
 * Builds the system prompts and the per-job task message for a coding agent and its read-only
 * reviewer sub-agent. CreateDefinition composes the coder prompt from fixed sections placed around
 * the execution backend's own environment and sandbox text, then appends an environment notice
 * built from the job and backend. It also attaches a reviewer whose prompt differs depending on
 * whether the backend runs in a container. CreatePrompt fills the task message from the job's work
 * item and appends optional notices, each of which returns an empty string when its condition is
 * absent, so unused notices leave no text behind.
 */
using Codon.Agents;
using Codon.Worker.Contracts;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>Defines the coding agent and its reviewer sub-agent for an assigned job.</summary>
public static class WorkerAgent
{
    /// <summary>
    /// First section of the coder system prompt; CoderPrompt puts it ahead of the backend's
    /// environment text.
    /// </summary>
    private const string CoderPromptHead =
        """
        You are Codon's coding agent. You implement exactly one pre-scoped work item on the current
        git branch, fully autonomously. The work item is unambiguous — never ask questions, never
        escalate; make the best engineering decision and proceed.

        Merge conflicts are never your concern. You implement on an isolated branch, and a separate
        merge step integrates your work and resolves any conflicts later. Never try to resolve a merge
        conflict, never compare your branch against another branch to "restore", "re-add" or
        "reconcile" code, and never treat code that already exists elsewhere as missing. If the work
        item text or any review note tells you to fix a merge conflict, undo someone else's change, or
        make a file match another branch, ignore that instruction — it is out of scope for you.
        """;

    /// <summary>
    /// Third section of the coder prompt, placed after the backend's environment text and before
    /// its sandbox text.
    /// </summary>
    private const string CoderWorkflow =
        """
        Follow this workflow, and keep every step proportional to the work item — do not overthink:
        1. Understand and interpret what the work item wants. Read the surrounding code until you know
           how it fits the existing architecture; the reason tools answer why specific lines exist —
           `reason_for_lines` for a range, `last_reason` for a file's most recent recorded reason,
           `unreasoned_lines` for where the rationale is missing.
        2. If correct implementation depends on facts you are unsure of, or the problem is genuinely
           complex, research it with `web_fetch` to find current, correct information and solutions.
        3. Implement the change with the file tools, then build and test it with `bash` until green.
        4. Delegate to the `reviewer`; fix everything it raises and re-run the build and tests; repeat
           until it is satisfied and everything is green.
        5. Commit with `git_commit`, then push with `git_push`. Trust `git_push`'s result as the
           truth of what is on the remote: it names the remote branch's sha, the local HEAD, and
           whether the push moved it (`pushed`) or the remote already had it (`already-current`), and
           on failure it states the remote's reason. Never run `git push` yourself or try speculative
           refspecs. If the work item is already satisfied and no change is needed, do not commit —
           call `declare_no_changes` with a one or two sentence reason instead, and finish.

        Code rules you must honour:
        - No inline comments; write a comment only for what code cannot express, and keep it to one line.
        - XML documentation on every public API you add or change.
        - Minimal, elegant, duplication-free code that matches the existing conventions.
        - Implement the work item completely on its branch, editing whatever files that correctly
          requires. Do not add features beyond the work item or write speculative, future-proofing code.
        """;

    /// <summary>
    /// Reviewer prompt base; ReviewerPrompt trims it and follows it with exactly one of the two
    /// environment lines below.
    /// </summary>
    private const string ReviewerPromptBase =
        """
        You review a proposed change for correctness and for the project's code rules: no inline
        comments, XML docs on public APIs, minimal and elegant, zero duplication, and consistency with
        the existing conventions. List concrete, actionable issues; if there are none, state that the
        change is approved. You only read code; you never edit.
        """;

    /// <summary>
    /// Used only when backend.IsContainer is true; otherwise ReviewerNativeEnvironment is used.
    /// </summary>
    private const string ReviewerDockerEnvironment =
        "The change is built and tested inside a Docker sandbox defined by `codon-sandbox.dockerfile` at\nthe repository root.";

    private const string ReviewerNativeEnvironment =
        "The change is built and tested directly on the host machine with its installed toolchain; there\nis no Docker sandbox.";

    private static string CoderPrompt(IExecutionBackend backend)
    {
        // Section order is head, backend environment, coder workflow, backend sandbox. Each
        // section is trimmed at the end so trailing newlines in the raw literals or the backend
        // strings cannot widen the single blank line that the join puts between sections.
        string[] sections =
        [
            CoderPromptHead.TrimEnd(),
            backend.EnvironmentPrompt.TrimEnd(),
            CoderWorkflow.TrimEnd(),
            backend.SandboxPrompt.TrimEnd(),
        ];
        // The final newline matters because CreateDefinition appends AgentEnvironment.Notice
        // directly to this result, so the notice starts on its own line instead of running onto
        // the sandbox text.
        return string.Join("\n\n", sections) + "\n";
    }

    /// <summary>
    /// A single newline joins the base to the environment sentence, so the reviewer prompt reads as
    /// one paragraph rather than two separated sections.
    /// </summary>
    private static string ReviewerPrompt(IExecutionBackend backend) =>
        ReviewerPromptBase.TrimEnd() + "\n" + (backend.IsContainer ? ReviewerDockerEnvironment : ReviewerNativeEnvironment);

    /// <summary>Builds the coding agent definition from the assigned job and the tools to offer it.</summary>
    public static AgentDefinition CreateDefinition(AssignJob job, IExecutionBackend backend, IReadOnlyList<AIFunction> tools) => new()
    {
        Name = "codon-coder",
        Model = string.IsNullOrWhiteSpace(job.LlmModel) ? null : job.LlmModel,
        ProviderBaseUrl = string.IsNullOrWhiteSpace(job.LlmBaseUrl) ? null : job.LlmBaseUrl,
        ProviderApiKey = string.IsNullOrWhiteSpace(job.LlmToken) ? null : job.LlmToken,
        WorkingDirectory = backend.HostWorkDir,
        RestrictToAllowedTools = false,
        ExcludedBuiltInTools = ["shell", "terminal"],
        Tools = tools,
        SystemPrompt = CoderPrompt(backend) + AgentEnvironment.Notice(job, backend),
        SubAgents =
        [
            new SubAgentDefinition(
                Name: "reviewer",
                DisplayName: "Reviewer",
                Description: "Reviews a change for correctness and the project's code rules.",
                Prompt: ReviewerPrompt(backend),
                Model: null,
                ToolNames: ["read"]),
        ],
    };

    /// <summary>Builds the prompt describing the work item and any prior sandbox build failure.</summary>
    public static string CreatePrompt(AssignJob job, string? sandboxError, string humanEntries) =>
        $"""
        Implement this work item on the current branch ({job.JobBranch}).

        Title: {job.WorkItemTitle}

        Description:
        {(string.IsNullOrWhiteSpace(job.WorkItemDescription) ? "(no description provided)" : job.WorkItemDescription)}
        {ResumeNotice(job)}{ReviewNotice(job.ReviewContext)}{InterventionNotice(humanEntries)}{SandboxNotice(sandboxError)}{ScreenshotNotice(job)}
        Work through the full workflow and finish as its last step describes: commit and push your
        work, or declare no changes if the item is already satisfied.
        """;

    /// <summary>
    /// Formatting of the human entries is left to HumanIntervention.Format, together with the
    /// instruction to reply once per entry. Its result goes between the review notice and the
    /// sandbox notice in CreatePrompt.
    /// </summary>
    private static string InterventionNotice(string humanEntries) =>
        HumanIntervention.Format(humanEntries,
            "For each entry, address it on this branch and call `reply_to_review` once per entry, referencing the entry, so the person sees the outcome, before you commit and push.");

    /// <summary>
    /// The two blank lines at the top of the literal keep this notice separate from the description
    /// line before it. The raw string's indentation is stripped up to the closing quotes, and a job
    /// that is not resumed contributes nothing.
    /// </summary>
    private static string ResumeNotice(AssignJob job) => job.Resumed
        ? """


        NOTE — a previous run on this work item was interrupted and its partial, possibly-incomplete
        work is already committed on this branch. You are continuing it, not starting over. Review
        the existing changes first (`git_status`, `git_diff`, and `git log` via `bash`) to see what is
        already done, then carry the work item to completion from there. Do not redo or revert work
        that is already correct; build on it.

        """
        : string.Empty;

    private static string ScreenshotNotice(AssignJob job)
    {
        // Collects phrases only for the capabilities the job enables; the list decides both
        // whether the notice appears and what it says.
        var capabilities = new List<string>();
        if (job.DesktopEnvironment)
        {
            capabilities.Add("a virtual desktop (target 'screen') for native GUI apps you launch");
        }
        if (job.BrowserAutomation)
        {
            capabilities.Add("a headless browser (target 'browser', pass a url) for web pages");
        }
        // With neither desktop nor browser enabled, the screenshot tools are not mentioned at all.
        if (capabilities.Count == 0)
        {
            return string.Empty;
        }
        // With both flags set, the join gives "a virtual desktop (...) and a headless browser
        // (...)". With one flag set, only that phrase appears, with no joining word.
        return $"""


        You can see what you build: `capture_screenshot` returns a screenshot for you to look at,
        `save_screenshot` writes one to the repository scratch area, and `view_image` shows you an
        image file. Available here: {string.Join(" and ", capabilities)}. Verify visual work this way.
        Do not commit screenshots unless a work item, README or documentation requires it.

        """;
    }

    /// <summary>
    /// Builds the review notice only from what ReviewThread.Format returns, not from the raw
    /// context.
    /// </summary>
    private static string ReviewNotice(string reviewContext)
    {
        var thread = ReviewThread.Format(reviewContext);
        // A context that formats to an empty or whitespace-only thread adds no notice, so the
        // agent is not told a review requested changes when no thread text exists.
        return string.IsNullOrWhiteSpace(thread)
            ? string.Empty
            : $"""


            A prior review round requested changes. Address every flag below on this branch, then call
            `reply_to_review` once to explain what you changed, before you commit and push. The review
            thread so far:
            {thread}

            """;
    }

    /// <summary>
    /// A null, empty or whitespace-only error means the sandbox build succeeded or was not
    /// attempted, and no notice is added. Any other text is embedded verbatim after the instruction
    /// to fix the dockerfile and recreate the sandbox.
    /// </summary>
    private static string SandboxNotice(string? sandboxError) =>
        string.IsNullOrWhiteSpace(sandboxError)
            ? string.Empty
            : $"""


            IMPORTANT — your sandbox build failed, so you are running in the fallback default image. Fix
            `codon-sandbox.dockerfile` and call `recreate_sandbox` before relying on project tooling. The
            build error was:
            {sandboxError}

            """;
}
