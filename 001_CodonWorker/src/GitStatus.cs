namespace Codon.Worker;

/// <summary>Renders <c>git status --porcelain</c> output for a person.</summary>
public static class GitStatus
{
    /// <summary>
    /// One indented line per entry, at most <paramref name="maxEntries"/> of them, then a line
    /// counting the rest. For example, 25 entries with the default limit show 20 and "… and 5 more".
    /// </summary>
    public static string FormatDirtyEntries(string porcelain, int maxEntries = 20)
    {
        var entries = porcelain.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var lines = entries.Take(maxEntries).Select(entry => "  " + entry).ToList();
        if (entries.Length > maxEntries)
        {
            lines.Add($"  … and {entries.Length - maxEntries} more");
        }

        return string.Join('\n', lines);
    }
}

/// <summary>
/// Read-only git inspection of a fixed commit range, for the review and QA tools: the model names at
/// most a path, never the commits.
/// </summary>
public static class GitRange
{
    /// <summary>The diff from <paramref name="baseSha"/> to <paramref name="headSha"/>, optionally limited to a path.</summary>
    public static async Task<string> DiffAsync(string workspace, WorkerOptions options, string baseSha, string headSha, string? path, CancellationToken cancellationToken)
    {
        // The "--" separates the path from options, so a path starting with '-' is not read as a flag.
        string[] args = string.IsNullOrWhiteSpace(path)
            ? ["-C", workspace, "diff", baseSha, headSha]
            : ["-C", workspace, "diff", baseSha, headSha, "--", path];
        return Render(await ProcessRunner.RunAsync("git", args, cancellationToken, options.CommandTimeout), "no changes");
    }

    /// <summary>The files changed between the two commits, one per line with git's status letter.</summary>
    public static async Task<string> ChangedFilesAsync(string workspace, WorkerOptions options, string baseSha, string headSha, CancellationToken cancellationToken) =>
        Render(await ProcessRunner.RunAsync("git", ["-C", workspace, "diff", "--name-status", baseSha, headSha], cancellationToken, options.CommandTimeout), "no files changed");

    /// <summary>The prefix lets the model tell a failed command apart from its output.</summary>
    private static string Render(ProcessResult result, string empty) =>
        !result.Ok ? "git reported an error:\n" + OutputCap.Cap(result.Output)
            : string.IsNullOrWhiteSpace(result.Output) ? empty
            : OutputCap.Cap(result.Output);
}
