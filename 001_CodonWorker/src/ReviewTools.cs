using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// The tools exposed to the review agent: terminal access into the work-state container (for
/// <c>grep</c>/<c>rg</c>, tests, or whatever detail is missing), read-only git inspection of the
/// committed change confined to the range <c>{base}..{head}</c> (<c>git_diff</c> /
/// <c>changed_files</c>), the intent recorded for changed lines, and the reviewer outputs —
/// <c>flag</c> locates a code problem and <c>post_summary</c> records the overall assessment.
/// </summary>
public sealed class ReviewTools
{
    private readonly string _workspace;
    private string _baseSha;
    private string _headSha;
    private readonly WorkerOptions _options;
    private readonly JobReporter _reporter;
    private readonly ReasonTools _reasonReader;
    private readonly Terminals _terminals;

    /// <summary>
    /// Creates the review tools for one workspace and review pass.
    /// </summary>
    /// <param name="workspace">The project checkout under review.</param>
    /// <param name="backend">The worker's execution backend.</param>
    /// <param name="baseSha">The commit the work item branched from; the pass's review diff start.</param>
    /// <param name="headSha">The commit under review; the pass's review diff end.</param>
    /// <param name="options">Worker options; supplies the Docker image for the terminal.</param>
    /// <param name="reporter">Reports review flags and summaries to the worker's notes store.</param>
    public ReviewTools(string workspace, IExecutionBackend backend, string baseSha, string headSha, WorkerOptions options, JobReporter reporter)
    {
        _workspace = workspace;
        // Base and head fix the commit range that git_diff and changed_files compare for the whole
        // pass. Every diff call uses this same pair, so the model cannot pick its own commits.
        _baseSha = baseSha;
        _headSha = headSha;
        _options = options;
        _reporter = reporter;
        // The reason reader works on the same checkout as the git tools, so the intent it reports
        // matches the files being diffed.
        _reasonReader = new ReasonTools(_workspace, _options);
        _terminals = new Terminals(backend, string.Empty, _options, _reporter);
    }

    /// <summary>
    /// Shows this work item's own change — exactly <c>git diff {base}..{head}</c> — optionally
    /// limited to one path.
    /// </summary>
    public Task<string> GitDiffAsync(
        [Description("An optional path to limit the diff to; omit for the whole change.")] string? path = null,
        CancellationToken cancellationToken = default) =>
        GitRange.DiffAsync(_workspace, _options, _baseSha, _headSha, path, cancellationToken);

    /// <summary>Lists the files this work item's own change touched, by name and status.</summary>
    public Task<string> ChangedFilesAsync(CancellationToken cancellationToken) =>
        GitRange.ChangedFilesAsync(_workspace, _options, _baseSha, _headSha, cancellationToken);

    /// <summary>
    /// Records a flag anchored to a code segment — the file, the changed line range, and the
    /// message saying what must change. A file-wide flag passes 0 for both lines.
    /// </summary>
    public async Task<string> FlagAsync(
        [Description("The repository-relative file path the flag applies to.")] string file,
        [Description("The first line of the flagged segment (1-based); use 0 for a file-wide flag.")] int startLine,
        [Description("The last line of the flagged segment (1-based); use 0 for a file-wide flag.")] int endLine,
        [Description("What must change and why: concise and actionable.")] string message,
        CancellationToken cancellationToken)
    {
        // The line numbers pass through unchecked: 0 and 0 mark a file-wide flag, and nothing here
        // verifies that the start line is at most the end line or that the range falls inside the
        // diff.
        await _reporter.FlagAsync(file, startLine, endLine, message, cancellationToken);
        // This fixed reply is the tool result the model sees. It only confirms that the report
        // call completed; if reporting throws, the exception propagates instead.
        return "flag recorded";
    }

    /// <summary>Records the reviewer's overall assessment, once, at the end of the review.</summary>
    public async Task<string> PostSummaryAsync(
        [Description("A concise overall assessment of the change and the required work, if any.")] string text,
        CancellationToken cancellationToken)
    {
        // Being called once is only asked of the model in the prompt and the tool description;
        // nothing here enforces it, so every call records another summary note.
        await _reporter.NoteAsync("summary", text, cancellationToken);
        return "summary recorded";
    }

    /// <summary>Exposes the reviewer's tools as Agent Framework AI functions.</summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions() =>
    [
        .. _terminals.ToFunctions(),
        .. _reasonReader.ToFunctions(),
        AIFunctionFactory.Create(GitDiffAsync, new AIFunctionFactoryOptions
        {
            Name = "git_diff",
            Description = "Show this work item's own change — exactly the lines it added or altered, optionally limited to a path. Nothing else in the project appears here; it is precisely this work item's change.",
        }),
        AIFunctionFactory.Create(ChangedFilesAsync, new AIFunctionFactoryOptions
        {
            Name = "changed_files",
            Description = "List the files this work item's own change touched.",
        }),
        AIFunctionFactory.Create(FlagAsync, new AIFunctionFactoryOptions
        {
            Name = "flag",
            Description = "Flag a code segment that must change before the work item is accepted, with a concise reason.",
        }),
        AIFunctionFactory.Create(PostSummaryAsync, new AIFunctionFactoryOptions
        {
            Name = "post_summary",
            Description = "Post your overall review summary once, at the end of the review.",
        }),
    ];
}
