/*
 * Builds the instructions and agent settings for an agent that finishes a conflicted git merge, or
 * a conflicted revert of a milestone merge, with no human in the loop. Each system prompt has
 * three parts: a head paragraph that states the goal, an environment paragraph picked by whether
 * the backend is a container, and a tail of tools, steps and rules. The tail's {CredentialsNote}
 * and {BuildWhere} markers are filled with wording for that backend. CreateDefinition and
 * CreateRevertDefinition differ only in the system prompt they embed. CreatePrompt and
 * CreateRevertPrompt write the matching per-job user message. All members are static and read only
 * constants and their arguments, so there is no shared mutable state.
 */
using Codon.Agents;
using Codon.Application;

namespace Codon.Worker;

/// <summary>
/// The merge pass joins a finished job's branch into its base branch and resolves every conflict
/// that arises, under a merge agent. The agent works the survivor's filesystem, so the merge runs on
/// the container or on the host, whichever the checkout lives in.
/// </summary>
public static class MergeAgent
{
    /// <summary>
    /// Goal statement for the merge case; BuildPrompt trims its trailing whitespace and follows it
    /// with exactly one blank line before the environment paragraph.
    /// </summary>
    private const string MergePromptHead = """
        You are Codon's merge agent. A branch does not merge cleanly into its target branch, so you
        must integrate the two histories and resolve every conflict, fully autonomously. Never ask
        questions; make the best engineering decision and proceed.

        Your job is to MERGE, not to overwrite. A merge combines two lines of work that both belong in
        the result. Every conflict is two edits to the same place: you must understand what each side
        was trying to do and produce code that satisfies BOTH intents. Blindly keeping one side, or
        replacing the target with the incoming branch (or the reverse), is a wrong merge that silently
        deletes real work — never do it.
        """;

    // Describes the execution surface both paths advertise through the prompt: inside a container the
    // checkout lives at /workspace; directly on the host it lives wherever the local repository does.
    private const string MergeDockerEnvironment = """
        You work inside one Docker container. `/workspace` is the project — the git checkout, mid-merge —
        and your default location (a bare path is relative to it); reach anything else in the container with
        an absolute path. The file tools (`read`, `write`, `edit`, `list`, `grep`) and `bash` operate on the
        same filesystem, so an edit is immediately visible to `bash` and vice versa.
        """;

    /// <summary>
    /// Host counterpart of the container paragraph; Environment returns this one whenever
    /// backend.IsContainer is false, and it adds the instruction to stay inside the checkout.
    /// </summary>
    private const string MergeNativeEnvironment = """
        You work directly on the host machine, in the local checkout — that is the project (the git
        checkout, mid-merge) and your default location (a bare path is relative to it). The file tools
        (`read`, `write`, `edit`, `list`, `grep`) and `bash` operate on the same filesystem, so an edit is
        immediately visible to `bash` and vice versa. Stay inside the checkout: anything outside it belongs
        to the user's machine and needs the user's explicit confirmation, so do not roam the host filesystem.
        """;

    /// <summary>
    /// The resolution procedure and rules, minus the environment paragraph (see <see cref="Environment"/>),
    /// which is the one piece that differs between the container and the host checkout.
    /// </summary>
    private const string MergePromptTail = $$"""

        Your git tools ({CredentialsNote}):
        - Inspect: `git_status`, `git_log` (pass "refs/codon/job" to see the incoming branch's
          commits), `git_show` a commit, `git_diff` (no args = working-tree conflict markers; two refs
          = compare the sides).
        - Ask why: `reason_for_lines` on the conflicted lines reads the intent each side recorded for
          them, `last_reason` a file's most recent recorded reason, `unreasoned_lines` where the
          rationale is missing.
        - Resolve: edit files to combine both sides and `git_add` them; `git_take_side` (ours/theirs)
          only when one side is wholly correct; `git_restore <ref> <path>` to recover code a side
          deleted; `git_rm` when a deletion is genuinely the right outcome.
        - Recover: `git_revert` a bad commit, `git_reset` to restart from a known point,
          `git_merge_abort` to start the whole resolution over, `git_fetch` to pull extra context.
        - Complete: `git_commit` once no conflicts remain.

        Work like this:
        1. `git_status` and `git_diff` to see the conflicted files and read the markers. Use `git_log`
           / `git_show` on both sides when the intent is unclear, and `reason_for_lines` on the
           conflicted lines for the intent each side recorded — decide what to keep and what to remove
           from understanding, not guesswork.
        2. Resolve each conflict so the result correctly combines both sides: keep the incoming
           branch's change AND the target branch's work. Remove every conflict marker. Reserve
           `git_take_side` and `git_rm` for cases where one side truly supersedes the other.
        3. `git_add` each resolved file, then `git_record_resolution` for each one, explaining what
           each side was doing and why the resolution kept what it kept.
        4. Build and test through `bash` {BuildWhere} to confirm the merged result
           compiles and passes; fix anything you broke while resolving.
        5. When `git_status` shows no conflicts, complete the merge with `git_commit`.

        Rules:
        - The merged result must still contain the work this branch introduced — do not drop it.
        - Resolve only the conflicts. Do not add features or refactor beyond what the merge requires.
        - Do not push; the worker pushes the completed merge for you.
        - Honour the project's code rules: no inline comments, XML docs on public APIs, minimal and
          elegant, consistent with the surrounding code.
        """;

    /// <summary>
    /// Goal statement for the revert case, with the merge head's intent inverted: the milestone's
    /// change is removed rather than kept, and the base branch's later work is preserved.
    /// </summary>
    private const string RevertPromptHead = """
        You are Codon's merge agent. A milestone merge is being reverted on the base branch, and the
        revert conflicts with work that landed on the base branch after the merge, so you must complete
        the revert and resolve every conflict, fully autonomously. Never ask questions; make the best
        engineering decision and proceed.

        Your job is to UNDO the milestone's merge, not to preserve it. The milestone's change comes out;
        the base branch's later work stays. Every conflict is the milestone's change meeting a later
        edit to the same place: understand what the later edit was doing and keep that intent while
        removing what the milestone introduced. Re-applying the milestone's change to dodge a conflict
        is a wrong revert — never do it.
        """;

    /// <summary>
    /// Like MergePromptTail, this is a $$ raw string, so single-brace {CredentialsNote} and
    /// {BuildWhere} stay as literal text for BuildPrompt to replace rather than being interpolated
    /// here. Unlike the merge tail, its tool list offers no git_revert or git_merge_abort.
    /// </summary>
    private const string RevertPromptTail = $$"""

        Your git tools ({CredentialsNote}):
        - Inspect: `git_status`, `git_log`, `git_show` (on the merge commit, to see exactly what the
          milestone introduced), `git_diff` (no args = working-tree conflict markers; two refs =
          compare the sides).
        - Ask why: `reason_for_lines` on the conflicted lines reads the intent recorded for them,
          `last_reason` a file's most recent recorded reason, `unreasoned_lines` where the rationale
          is missing.
        - Resolve: edit files so the base branch's later work survives and the milestone's change is
          removed, then `git_add` them; `git_take_side` only when one side is wholly correct;
          `git_restore <ref> <path>` to recover code; `git_rm` when a deletion is genuinely the right
          outcome.
        - Recover: `git_reset` to restart from a known point, `git_fetch` to pull extra context.
        - Complete: `git_commit` once no conflicts remain; it completes the in-progress revert.

        Work like this:
        1. `git_status` and `git_diff` to see the conflicted files and read the markers. Use
           `git_show` on the merge commit for what the milestone introduced, and `reason_for_lines`
           on the conflicted lines for the intent recorded there — decide from understanding, not
           guesswork.
        2. Resolve each conflict so the base branch's later work survives and the milestone's change
           is removed. Remove every conflict marker.
        3. `git_add` each resolved file, then `git_record_resolution` for each one, explaining what
           each side was doing and why the resolution dropped the milestone's change.
        4. Build and test through `bash` {BuildWhere} to confirm the reverted result
           compiles and passes; fix anything the revert broke.
        5. When `git_status` shows no conflicts, complete the revert with `git_commit`.

        Rules:
        - The reverted result must not carry the milestone's change back — do not re-apply it.
        - Resolve only the conflicts. Do not add features or refactor beyond what the revert requires.
        - Do not push; the worker pushes the completed revert for you.
        - Honour the project's code rules: no inline comments, XML docs on public APIs, minimal and
          elegant, consistent with the surrounding code.
        """;

    /// <summary>
    /// Trailing whitespace is trimmed so BuildPrompt's "\n\n" joins always leave a single blank
    /// line around this paragraph, whichever variant is chosen.
    /// </summary>
    private static string Environment(IExecutionBackend backend) =>
        (backend.IsContainer ? MergeDockerEnvironment : MergeNativeEnvironment).TrimEnd();

    /// <summary>
    /// Assembles head, environment and tail, each separated by one blank line. The placeholders are
    /// swapped with ordinal, case-sensitive matching; for a container backend, {BuildWhere} becomes
    /// "in the project's container". A tail without a marker passes through unchanged. The final
    /// Trim strips the empty first line both tails open with, and the result ends in a single
    /// newline.
    /// </summary>
    private static string BuildPrompt(string head, string tail, IExecutionBackend backend) =>
        $"{head.TrimEnd()}\n\n" +
        $"{Environment(backend)}\n\n" +
        $"{tail.Replace("{CredentialsNote}", backend.IsContainer
                ? "the container's own git has no credentials — always use these"
                : "the host's own git may lack credentials — always use these", StringComparison.Ordinal)
            .Replace("{BuildWhere}", backend.IsContainer
                ? "in the project's container"
                : "on the host machine", StringComparison.Ordinal).Trim()}\n";

    /// <summary>
    /// Rebuilt on every call from the constants and the backend; nothing is cached, so a backend
    /// whose IsContainer changes would get different text on the next call.
    /// </summary>
    private static string MergePrompt(IExecutionBackend backend) => BuildPrompt(MergePromptHead, MergePromptTail, backend);

    /// <summary>
    /// Same assembly as MergePrompt but with the revert head and tail, so both share the
    /// environment paragraph and placeholder wording.
    /// </summary>
    private static string RevertPrompt(IExecutionBackend backend) => BuildPrompt(RevertPromptHead, RevertPromptTail, backend);

    /// <summary>The agent that drives a merge or a revert — a merge client, not a model.</summary>
    public static AgentDefinition CreateDefinition(
        Contracts.AssignJob job,
        IExecutionBackend backend,
        IReadOnlyList<Microsoft.Extensions.AI.AIFunction> tools) =>
        new()
        {
            Name = "codon-merger",
            Model = string.IsNullOrWhiteSpace(job.LlmModel) ? null : job.LlmModel,
            ProviderBaseUrl = string.IsNullOrWhiteSpace(job.LlmBaseUrl) ? null : job.LlmBaseUrl,
            ProviderApiKey = string.IsNullOrWhiteSpace(job.LlmToken) ? null : job.LlmToken,
            WorkingDirectory = backend.HostWorkDir,
            RestrictToAllowedTools = false,
            // These drive a shell themselves; the file and grep tools are kept.
            ExcludedBuiltInTools = ["shell", "terminal"],
            Tools = tools,
            SystemPrompt = MergePrompt(backend) + AgentEnvironment.Notice(job, backend),
            SubAgents = [],
        };

    /// <summary>
    /// User message for a merge. Context and SandboxNotice are written back to back on one line,
    /// and each returns an empty string for blank input. With neither present, that line is empty
    /// and leaves one blank line between the title and the instructions. The instructions name
    /// "refs/codon/job" as the ref for the incoming branch's history, matching the system prompt's
    /// tool list.
    /// </summary>
    public static string CreatePrompt(Contracts.AssignJob job, string sandboxError) =>
        $"""
        Merge {job.JobBranch} into {job.BaseBranch} and resolve every conflict.

        What this branch delivers: {job.WorkItemTitle}
        {Context(job.WorkItemDescription)}{SandboxNotice(sandboxError)}
        Understand what each side changed before resolving — use git_log and git_show on
        "refs/codon/job", and reason_for_lines on the conflicted lines for the intent each side
        recorded, when the intent is unclear. Start with git_status and git_diff, resolve every
        conflict so both sides survive, stage them, record why each conflict was resolved the way it
        was, build and test, then git_commit the merge with the reason.
        """;

    /// <summary>The same agent, walking a revert rather than a merge.</summary>
    public static AgentDefinition CreateRevertDefinition(
        Contracts.AssignJob job,
        IExecutionBackend backend,
        IReadOnlyList<Microsoft.Extensions.AI.AIFunction> tools) =>
        new()
        {
            Name = "codon-merger",
            Model = string.IsNullOrWhiteSpace(job.LlmModel) ? null : job.LlmModel,
            ProviderBaseUrl = string.IsNullOrWhiteSpace(job.LlmBaseUrl) ? null : job.LlmBaseUrl,
            ProviderApiKey = string.IsNullOrWhiteSpace(job.LlmToken) ? null : job.LlmToken,
            WorkingDirectory = backend.HostWorkDir,
            RestrictToAllowedTools = false,
            // These drive a shell themselves; the file and grep tools are kept.
            ExcludedBuiltInTools = ["shell", "terminal"],
            Tools = tools,
            SystemPrompt = RevertPrompt(backend) + AgentEnvironment.Notice(job, backend),
            SubAgents = [],
        };

    /// <summary>
    /// User message for a revert. The headline uses the shortened hash, for example the first 12
    /// characters of a 40-character SHA. The git_show instruction carries the full mergeSha, so the
    /// agent is given an exact reference to inspect.
    /// </summary>
    public static string CreateRevertPrompt(Contracts.AssignJob job, string mergeSha, string sandboxError) =>
        $"""
        Revert the milestone merge {Short(mergeSha)} on {job.BaseBranch} and resolve every conflict.

        What the merge introduced: {job.WorkItemTitle}
        {Context(job.WorkItemDescription)}{SandboxNotice(sandboxError)}
        Use git_show on {mergeSha} to see exactly what the milestone merge introduced, and
        reason_for_lines on the conflicted lines for the intent recorded there. Start with git_status
        and git_diff, resolve every conflict so the base branch's later work survives while the
        milestone's change is removed, stage them, record why each conflict was resolved the way it
        was, build and test, then git_commit the revert with the reason.
        """;

    /// <summary>
    /// Cuts a hash to at most 12 characters: a 40-character SHA becomes its first 12, while a
    /// 7-character or empty string is returned unchanged. A null argument throws
    /// NullReferenceException on the Length access.
    /// </summary>
    internal static string Short(string sha) => sha.Length > 12 ? sha[..12] : sha;

    /// <summary>
    /// Returns empty for null, empty or whitespace-only descriptions. Otherwise it returns a
    /// leading newline, a header line, the description and a closing newline. Combined with the
    /// prompt's own line break, this puts a blank line before the header and another before the
    /// instructions that follow.
    /// </summary>
    private static string Context(string description) =>
        string.IsNullOrWhiteSpace(description) ? string.Empty :
            $"\nIts intent, to help you judge what to keep:\n{description}\n";

    /// <summary>
    /// Returns empty for a null or blank error. Otherwise the raw string yields two leading
    /// newlines, the notice, the error text and a trailing newline. Raw-string indentation is
    /// stripped relative to the closing quotes, but a multi-line sandboxError is inserted verbatim
    /// without re-indenting.
    /// </summary>
    private static string SandboxNotice(string sandboxError) =>
        string.IsNullOrWhiteSpace(sandboxError) ? string.Empty :
            $"""


            Note — your sandbox build failed, so you are on the fallback default image and project
            tooling may be unavailable for building or testing. Resolve the conflicts from the code
            itself. The build error was:
            {sandboxError}

            """;
}
