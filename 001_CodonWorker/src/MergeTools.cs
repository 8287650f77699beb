using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// Function tools an agent can call to drive a <c>git merge</c> to a finished
/// merge commit. They operate on a repository left with the merge unfinished:
/// the two sides are staged in the index and their conflicts are in the working
/// tree.
/// </summary>
/// <remarks>
/// These tools complete the merge commit only when every conflict is resolved.
/// They do not push, so the caller can be sure the resolution is right before
/// anyone else's history moves.
/// </remarks>
public sealed class MergeTools(
    string workspace,
    IExecutionBackend backend,
    string authUrl,
    WorkerOptions options,
    JobReporter reporter)
{
    /// <summary>
    /// The reasons given through <see cref="RecordResolution"/>, keyed by resolved
    /// path; they are recorded as a note on the merge commit
    /// <see cref="GitCommitAsync"/> creates.
    /// </summary>
    private readonly Dictionary<string, string> _resolutions = new(StringComparer.Ordinal);

    /// <summary>
    /// The function tools an agent reads recorded reasons back with.
    /// </summary>
    private readonly ReasonTools _reasonReader = new(workspace, options);

    /// <summary>
    /// Its functions are listed first in ToFunctions, ahead of the reason readers and the git
    /// tools.
    /// </summary>
    private readonly Terminals _terminals = new(backend, authUrl, options, reporter);

    /// <summary>
    /// Built once from the authenticated URL. Only fetch uses it: its Url is passed to git as the
    /// remote, and its Environment is added to that process.
    /// </summary>
    private readonly GitRemote _remote = GitRemote.FromUrl(authUrl);

    /// <summary>
    /// Shows the merge's working-tree status, including which files are still conflicted.
    /// </summary>
    public async Task<string> GitStatusAsync(CancellationToken cancellationToken)
    {
        // Whitespace-only output is reported as "clean" rather than handed back empty.
        var result = await GitAsync(["status", "--short", "--branch"], cancellationToken);
        // Clean redacts the authenticated URL before capping, so remote credentials in git's
        // output are never shown to the model.
        return string.IsNullOrWhiteSpace(result.Output) ? "clean" : Clean(result.Output);
    }

    /// <summary>
    /// Shows recent commits on a ref, so the changes each side made can be understood.
    /// </summary>
    /// <param name="reference">The branch, commit or ref to log; omit for the current branch. Use "refs/codon/job" for the branch being merged in.</param>
    /// <param name="count">How many commits to show; defaults to 20.</param>
    public async Task<string> GitLogAsync(
        [Description("The branch, commit or ref to log; omit for the current branch. Use \"refs/codon/job\" for the branch being merged in.")]
        string? reference = null,
        [Description("How many commits to show; defaults to 20.")]
        int? count = null,
        CancellationToken cancellationToken = default)
    {
        // Anything outside 1–200 falls back to 20 rather than being clamped. For example, null, 0,
        // -5 and 500 all give 20, while 150 stays 150.
        int limit = count is > 0 and <= 200 ? count.Value : 20;
        string target = string.IsNullOrWhiteSpace(reference) ? "HEAD" : reference!;
        // --end-of-options makes git read a reference that begins with '-' as a ref, not an
        // option. With the default, the count argument becomes "-n20".
        var result = await GitAsync(
            ["log", "--oneline", "--decorate", "--stat", $"-n{limit}", "--end-of-options", target],
            cancellationToken);
        return string.IsNullOrWhiteSpace(result.Output) ? "no history" : Clean(result.Output);
    }

    /// <summary>
    /// Shows a single commit with its diff, so what the other side did is clear.
    /// </summary>
    /// <param name="reference">The commit or ref to show.</param>
    public async Task<string> GitShowAsync(
        [Description("The commit or ref to show.")]
        string reference,
        CancellationToken cancellationToken)
    {
        // A blank reference is rejected before git runs.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return "provide a commit or ref to show.";
        }

        // The reference sits after --end-of-options, for the same reason as in GitLogAsync.
        var result = await GitAsync(["show", "--stat", "--patch", "--end-of-options", reference], cancellationToken);
        return string.IsNullOrWhiteSpace(result.Output) ? "nothing to show" : Clean(result.Output);
    }

    /// <summary>
    /// Diffs the working tree, or two refs against each other. For a conflicted
    /// merge the working tree holds conflict markers, so this is how to read them.
    /// </summary>
    /// <param name="from">An optional ref to diff from; pair with <paramref name="to"/> to compare two sides. Omit both to see the working-tree conflicts.</param>
    /// <param name="to">An optional ref to diff to; pair with <paramref name="from"/>. Omit both to see the working-tree conflicts.</param>
    /// <param name="path">An optional path to limit the diff to.</param>
    public async Task<string> GitDiffAsync(
        [Description("An optional ref to diff from; pair with \"to\" to compare two sides. Omit both to see the working-tree conflicts.")]
        string? from = null,
        [Description("An optional ref to diff to; pair with \"from\". Omit both to see the working-tree conflicts.")]
        string? to = null,
        [Description("An optional path to limit the diff to.")]
        string? path = null,
        CancellationToken cancellationToken = default)
    {
        var arguments = new List<string> { "diff" };
        // The refs are used only when both are given. A single one is ignored, and the diff shows
        // the working tree.
        if (!string.IsNullOrWhiteSpace(from) && !string.IsNullOrWhiteSpace(to))
        {
            // Keeps either ref from being parsed as a git option.
            arguments.Add("--end-of-options");
            arguments.Add(from!);
            arguments.Add(to!);
        }

        if (!string.IsNullOrWhiteSpace(path))
        {
            // "--" makes git treat the path as a pathspec, even when it looks like a ref or an
            // option.
            arguments.Add("--");
            arguments.Add(path!);
        }

        var result = await GitAsync(arguments, cancellationToken);
        // A failure is prefixed so git's error text is not taken for a diff.
        if (!result.Ok)
        {
            return "git reported an error:\n" + Clean(result.Output);
        }

        return string.IsNullOrWhiteSpace(result.Output) ? "no changes" : Clean(result.Output);
    }

    /// <summary>
    /// Fetches the other branch from the authenticated remote, so its commits are
    /// available locally for inspection. It updates only refs/codon/incoming.
    /// </summary>
    /// <param name="branch">The branch name to fetch from the remote; it becomes available locally as "refs/codon/incoming".</param>
    public async Task<string> GitFetchAsync(
        [Description("The branch name to fetch from the remote; it becomes available locally as \"refs/codon/incoming\".")]
        string branch,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(branch))
        {
            return "provide a branch to fetch.";
        }

        // This call bypasses GitAsync so the remote's environment can be passed. No working
        // directory is set because -C already points git at the workspace.
        var result = await reporter.WhileWorkingAsync(
            $"Fetching {branch}",
            token => ProcessRunner.RunAsync(
                "git",
                ["-C", workspace, "fetch", _remote.Url, $"+{branch}:refs/codon/incoming"],
                token,
                options.CommandTimeout,
                null,
                _remote.Environment),
            cancellationToken);
        // On success the confirmation comes above git's output; on failure only git's output is
        // returned.
        return result.Ok ? $"fetched {branch} into refs/codon/incoming\n{Clean(result.Output)}" : Clean(result.Output);
    }

    /// <summary>
    /// Resolves a conflicted path by taking one whole side, discarding the other.
    /// </summary>
    /// <param name="side">Which side to keep for the path: "ours" (the branch being merged into) or "theirs" (the branch being merged in).</param>
    /// <param name="path">The conflicted path to resolve by taking that side.</param>
    public async Task<string> GitTakeSideAsync(
        [Description("Which side to keep for the path: \"ours\" (the branch being merged into) or \"theirs\" (the branch being merged in).")]
        string side,
        [Description("The conflicted path to resolve by taking that side.")]
        string path,
        CancellationToken cancellationToken)
    {
        // Side is trimmed and compared case-insensitively, so " Theirs " is accepted. A null side
        // yields a null flag and is rejected below.
        var flag = side?.Trim().ToLowerInvariant() switch
        {
            "ours" => "--ours",
            "theirs" => "--theirs",
            _ => null,
        };
        if (flag is null || string.IsNullOrWhiteSpace(path))
        {
            return "specify side as \"ours\" or \"theirs\" and a path.";
        }

        // Checkout with --ours or --theirs writes that side into the working tree only. The path
        // stays conflicted in the index until git_add stages it.
        var result = await GitAsync(["checkout", flag, "--", path], cancellationToken);
        return result.Ok ? $"took {side} for {path}; stage it with git_add once verified" : Clean(result.Output);
    }

    /// <summary>
    /// Restores a path's content from any ref entirely. This can recover code that
    /// one side deleted or replaced wholesale, since its history stays within reach.
    /// </summary>
    /// <param name="reference">The ref to restore the file from, e.g. "HEAD", "refs/codon/job" or a commit.</param>
    /// <param name="path">The path to restore.</param>
    public async Task<string> GitRestoreAsync(
        [Description("The ref to restore the file from, e.g. \"HEAD\", \"refs/codon/job\" or a commit.")]
        string reference,
        [Description("The path to restore.")]
        string path,
        CancellationToken cancellationToken)
    {
        // This checkout has no --end-of-options, so a reference starting with '-' is refused here
        // rather than being parsed as an option.
        if (string.IsNullOrWhiteSpace(reference) || string.IsNullOrWhiteSpace(path) || reference.StartsWith('-'))
        {
            return "provide a ref and a path to restore.";
        }

        // Checkout from a ref overwrites both the index entry and the working-tree file for the
        // path.
        var result = await GitAsync(["checkout", reference, "--", path], cancellationToken);
        return result.Ok ? $"restored {path} from {reference}" : Clean(result.Output);
    }

    /// <summary>
    /// Removes a path. Use when the correct resolution deletes a file rather than keeping either side.
    /// </summary>
    /// <param name="path">The path to remove from the working tree and index.</param>
    public async Task<string> GitRemoveAsync(
        [Description("The path to remove from the working tree and index.")]
        string path,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "provide a path to remove.";
        }

        // "--" keeps a path that begins with '-' from being read as an option.
        var result = await GitAsync(["rm", "--", path], cancellationToken);
        return result.Ok ? $"removed {path}" : Clean(result.Output);
    }

    /// <summary>
    /// Stages a resolved file so it counts as resolved.
    /// </summary>
    /// <param name="path">The path to stage after resolving it; use "." to stage every resolved file.</param>
    public async Task<string> GitAddAsync(
        [Description("The path to stage after resolving it; use \".\" to stage every resolved file.")]
        string path,
        CancellationToken cancellationToken)
    {
        // A blank path stages the whole tree, the same as ".".
        string target = string.IsNullOrWhiteSpace(path) ? "." : path;
        var result = await GitAsync(["add", "--", target], cancellationToken);
        return result.Ok ? "staged" : Clean(result.Output);
    }

    /// <summary>
    /// Undoes one commit's change by committing its inverse, keeping history. Useful
    /// when a merge, rebase or cherry-pick brought in a commit that must come out.
    /// </summary>
    /// <param name="commit">The commit to revert.</param>
    public async Task<string> GitRevertAsync(
        [Description("The commit to revert.")]
        string commit,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(commit))
        {
            return "provide a commit to revert.";
        }

        // --no-edit keeps git's default revert message. The output is returned whether or not the
        // revert succeeded.
        var result = await GitAsync(["revert", "--no-edit", "--end-of-options", commit], cancellationToken);
        return Clean(result.Output);
    }

    /// <summary>
    /// Moves the current branch to another ref: soft keeps changes staged, mixed
    /// keeps them unstaged, hard discards them. This is the escape hatch when a
    /// resolution has gone wrong and should start over.
    /// </summary>
    /// <param name="mode">How to reset: "soft" (keep changes staged), "mixed" (keep changes unstaged) or "hard" (discard all changes).</param>
    /// <param name="reference">The ref to reset to, e.g. "HEAD", "ORIG_HEAD" or a commit.</param>
    public async Task<string> GitResetAsync(
        [Description("How to reset: \"soft\" (keep changes staged), \"mixed\" (keep changes unstaged) or \"hard\" (discard all changes).")]
        string mode,
        [Description("The ref to reset to, e.g. \"HEAD\", \"ORIG_HEAD\" or a commit.")]
        string reference,
        CancellationToken cancellationToken)
    {
        // Mode is normalized the same way as side in GitTakeSideAsync.
        var flag = mode?.Trim().ToLowerInvariant() switch
        {
            "soft" => "--soft",
            "mixed" => "--mixed",
            "hard" => "--hard",
            _ => null,
        };
        // As in GitRestoreAsync, a reference starting with '-' is refused because there is no
        // --end-of-options here.
        if (flag is null || string.IsNullOrWhiteSpace(reference) || reference.StartsWith('-'))
        {
            return "specify mode as \"soft\", \"mixed\" or \"hard\" and a ref.";
        }

        var result = await GitAsync(["reset", flag, reference], cancellationToken);
        return result.Ok ? $"reset ({mode}) to {reference}\n{Clean(result.Output)}" : Clean(result.Output);
    }

    /// <summary>
    /// Aborts the in-progress merge, returning the working tree to the integration branch.
    /// </summary>
    public async Task<string> GitAbortAsync(CancellationToken cancellationToken)
    {
        // When no merge is in progress git fails, and its message is returned unchanged.
        var result = await GitAsync(["merge", "--abort"], cancellationToken);
        return result.Ok ? "merge aborted; the working tree is back to the integration branch." : Clean(result.Output);
    }

    /// <summary>
    /// Records why a resolved path was resolved the way it was, for the merge commit's note.
    /// </summary>
    /// <param name="path">The resolved path, as git names it.</param>
    /// <param name="reason">Why this resolution was chosen.</param>
    public string RecordResolution(
        [Description("The resolved path, as git names it.")]
        string path,
        [Description("Why this resolution: what each side was doing and why it was settled this way.")]
        string reason)
    {
        // A blank path or reason records nothing.
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(reason))
        {
            return "provide a path and a reason for the resolution.";
        }

        // A later call for the same path replaces the earlier reason. Keys are ordinal, so "a.txt"
        // and "A.txt" are kept separately. The reason is trimmed and passed through Scrub before
        // it is stored.
        _resolutions[path] = reporter.Scrub(reason.Trim());
        return $"recorded the resolution reason for {path}";
    }

    /// <summary>
    /// Completes the merge commit once no conflicts remain, then records the
    /// resolution reasons as a note on it.
    /// </summary>
    /// <param name="reason">Why the conflicts were resolved this way.</param>
    public async Task<string> GitCommitAsync(
        [Description("Why the conflicts were resolved this way; recorded on the merge commit.")]
        string reason,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return "provide the reason the conflicts were resolved this way.";
        }

        // Only unmerged index entries count as unresolved. If any path is listed, the commit is
        // refused.
        var unresolved = await GitAsync(["diff", "--name-only", "--diff-filter=U"], cancellationToken);
        if (!string.IsNullOrWhiteSpace(unresolved.Output))
        {
            return "there are still unresolved conflicts:\n" + Clean(unresolved.Output);
        }

        // --no-edit uses git's prepared merge message. The reason goes into the note, not the
        // commit message.
        var commit = await GitAsync(["commit", "--no-edit"], cancellationToken);
        // If the commit fails, the method returns before the note step, so a note is never
        // attached to the previous HEAD.
        if (!commit.Ok)
        {
            return Clean(commit.Output);
        }

        // The note is written after the commit so that HEAD is the new merge commit. A failed note
        // does not fail the tool, because the commit already exists.
        await WriteMergeCommitNoteAsync(reason, cancellationToken);
        return Clean(commit.Output);
    }

    /// <summary>
    /// Writes the recorded per-path reasons and the overall reason as a note on HEAD.
    /// </summary>
    internal async Task WriteMergeCommitNoteAsync(string overallReason, CancellationToken cancellationToken)
    {
        // Each recorded path contributes one line, and these come before the overall reason.
        var lines = _resolutions
            .Select(kvp => CodonNotes.Line(kvp.Key, null, null, kvp.Value, CodonNotes.Now(), reporter.JobId, "merge"))
            .ToList();
        if (!string.IsNullOrWhiteSpace(overallReason))
        {
            // The overall reason uses an empty path, which sets it apart from the per-path lines.
            lines.Add(CodonNotes.Line(string.Empty, null, null, reporter.Scrub(overallReason.Trim()), CodonNotes.Now(), reporter.JobId, "merge"));
        }

        // When nothing was recorded and no overall reason was given, no note is written at all.
        if (lines.Count == 0)
        {
            return;
        }

        var result = await CodonNotes.AddAsync(workspace, "HEAD", lines, options.CommandTimeout, cancellationToken);
        // The commit cannot be undone here, so a note failure is reported as a log event instead
        // of being thrown.
        if (!result.Ok)
        {
            await reporter.EventAsync(
                "log",
                "Recording the merge's reasons as a note on the merge commit failed: " + Clean(result.Output),
                cancellationToken);
        }
    }

    /// <summary>
    /// AIFunctionFactory.Create reads parameter metadata, including the Description attributes, by
    /// reflection. Trimming can remove that metadata, so callers receive this warning.
    /// </summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions() =>
    [
        .. _terminals.ToFunctions(),
        .. _reasonReader.ToFunctions(),
        AIFunctionFactory.Create(GitStatusAsync, new AIFunctionFactoryOptions
        {
            Name = "git_status",
            Description = "Show the merge's working-tree status, including which files are still conflicted.",
        }),
        AIFunctionFactory.Create(GitLogAsync, new AIFunctionFactoryOptions
        {
            Name = "git_log",
            Description = "Show recent history for a ref (use \"refs/codon/job\" for the branch being merged in) to understand what each side changed.",
        }),
        AIFunctionFactory.Create(GitShowAsync, new AIFunctionFactoryOptions
        {
            Name = "git_show",
            Description = "Show a single commit's message and full diff to see exactly what it did.",
        }),
        AIFunctionFactory.Create(GitDiffAsync, new AIFunctionFactoryOptions
        {
            Name = "git_diff",
            Description = "Diff the working tree to read conflict markers, or pass two refs to compare the two sides of the merge.",
        }),
        AIFunctionFactory.Create(GitFetchAsync, new AIFunctionFactoryOptions
        {
            Name = "git_fetch",
            Description = "Fetch a branch from the authenticated remote into refs/codon/incoming for inspection when you need more context.",
        }),
        AIFunctionFactory.Create(GitTakeSideAsync, new AIFunctionFactoryOptions
        {
            Name = "git_take_side",
            Description = "Resolve a conflicted path by taking one whole side (\"ours\" or \"theirs\"). Use it only when a side is wholly correct; usually combine both by hand. Stage with git_add afterwards.",
        }),
        AIFunctionFactory.Create(GitRestoreAsync, new AIFunctionFactoryOptions
        {
            Name = "git_restore",
            Description = "Restore a path's contents from any ref (e.g. refs/codon/job) to recover code a side deleted or changed.",
        }),
        AIFunctionFactory.Create(GitRemoveAsync, new AIFunctionFactoryOptions
        {
            Name = "git_rm",
            Description = "Remove a file from the merge when a deletion is the correct resolution.",
        }),
        AIFunctionFactory.Create(GitAddAsync, new AIFunctionFactoryOptions
        {
            Name = "git_add",
            Description = "Stage a resolved file (or \".\" for all) once you have removed its conflict markers.",
        }),
        AIFunctionFactory.Create(RecordResolution, new AIFunctionFactoryOptions
        {
            Name = "git_record_resolution",
            Description = "Record why a resolved conflict was resolved the way it was — what each side was doing and why the resolution kept what it kept. Call it for every resolved file before git_commit.",
        }),
        AIFunctionFactory.Create(GitRevertAsync, new AIFunctionFactoryOptions
        {
            Name = "git_revert",
            Description = "Create a commit that undoes a specific commit's change while keeping history.",
        }),
        AIFunctionFactory.Create(GitResetAsync, new AIFunctionFactoryOptions
        {
            Name = "git_reset",
            Description = "Reset the current branch to a ref (soft, mixed or hard). The escape hatch to restart a resolution; hard discards all working changes.",
        }),
        AIFunctionFactory.Create(GitAbortAsync, new AIFunctionFactoryOptions
        {
            Name = "git_merge_abort",
            Description = "Abort the in-progress merge and return the working tree to the integration branch to start the resolution over.",
        }),
        AIFunctionFactory.Create(GitCommitAsync, new AIFunctionFactoryOptions
        {
            Name = "git_commit",
            Description = "Complete the merge commit once every conflict is resolved and staged, with the reason the conflicts were resolved this way; the recorded resolution reasons travel with the merge commit.",
        }),
    ];

    /// <summary>
    /// Every git command runs with -C on the workspace, under the worker's own environment and the
    /// configured timeout.
    /// </summary>
    private Task<ProcessResult> GitAsync(IReadOnlyList<string> args, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync("git", ["-C", workspace, .. args], cancellationToken, options.CommandTimeout);

    /// <summary>
    /// Redaction runs before capping. A URL that straddles the 8,000-character cut is therefore
    /// replaced whole, instead of being split into pieces the redaction might not match.
    /// </summary>
    private string Clean(string text) => OutputCap.Cap(Secrets.Redact(text, authUrl, "<remote>"));
}
