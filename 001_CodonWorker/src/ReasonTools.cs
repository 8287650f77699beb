using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace Codon.Worker;

/// <summary>
/// Queries the reasons recorded in git notes.
///
/// Every range-keyed query re-derives lines from git rather than trusting anything the model
/// supplies: blame names the commit that wrote a line, and a line is answered for by the reason
/// whose recorded range covers it in that commit.
/// </summary>
public sealed class ReasonTools(
    string workspace,
    WorkerOptions options)
{
    /// <summary>
    /// One of these per range in a reason note. A null Start covers the whole file.
    /// </summary>
    private sealed record Entry(
        string Commit,
        string Path,
        int? Start,
        int? End,
        string Reason,
        string At)
    {
        public bool Covers(int line) => Start is not { } start || (line >= start && line <= (End ?? start));
    }

    /// <summary>
    /// A line of the file as it sits in the working tree, which commit wrote it, and the line
    /// number it carried when that commit wrote it — the numbering recorded ranges are expressed in.
    /// </summary>
    private sealed record BlamedLine(int Line, string Commit, int OriginalLine);

    /// <summary>
    /// Git's answer for uncommitted lines: these match no recorded range, and a gap names what is
    /// missing where a reason otherwise would be.
    /// </summary>
    private static readonly string Uncommitted = new('0', 40);

    /// <summary>
    /// How many commits of history each tool will examine. Note lookups are git reads, one per
    /// commit until a covering reason is found, so this bounds the work a question can cause.
    /// </summary>
    private const int MaxHistory = 100;

    /// <summary>
    /// How many contiguous regions unreasoned_lines lists before it summarises.
    /// </summary>
    private const int MaxRegions = 40;

    /// <summary>
    /// How many entries and gaps reason_for_lines renders, so a change that attributed one line
    /// to ten commits stays readable rather than unboundedly long.
    /// </summary>
    private const int MaxListedGaps = 20;
    private const int MaxListedGroups = 20;

    /// <summary>
    /// This reports the recorded reasons for a 1-based inclusive line range. Bad input and git
    /// failures come back as text for the model, not as exceptions.
    /// </summary>
    public async Task<string> ReasonForLinesAsync(
        [Description("The file to ask about, relative to the repository root.")] string path,
        [Description("The first line to ask about (1-based).")] int startLine,
        [Description("The last line to ask about (1-based, inclusive).")] int endLine,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Provide a path to ask about.";
        }

        // Checking the range here means blame never receives a malformed range.
        if (startLine < 1 || endLine < startLine)
        {
            return "startLine and endLine must be positive, with endLine at least startLine.";
        }

        (var blamed, var error) = await BlameAsync(path, startLine, endLine, cancellationToken);
        if (blamed is null)
        {
            if (error.Contains("no such path", StringComparison.Ordinal))
            {
                return $"There is no file at {path} in the repository.";
            }

            // An empty error means blame succeeded but gave no parseable rows.
            if (error.Length == 0)
            {
                return $"Lines {startLine}-{endLine} do not exist in {path}.";
            }

            return $"git reported an error:\n{OutputCap.Cap(error)}";
        }

        // This cache lasts for one call. A commit that wrote many of the lines has its note read
        // and parsed once.
        Dictionary<string, List<Entry>> notes = new(StringComparer.Ordinal);
        List<(BlamedLine Line, Entry Entry)> found = [];
        List<(int Line, string Commit, bool? Recorded)> gaps = [];
        foreach (var blamedLine in blamed)
        {
            var (line, commit, originalLine) = blamedLine;
            // Uncommitted lines get a null Recorded value, which renders as "not yet committed".
            // No note lookup is made for them.
            if (commit == Uncommitted)
            {
                gaps.Add((line, commit, null));
                continue;
            }

            var entries = await EntriesForAsync(commit, notes, cancellationToken);
            // Matching uses the line number the line had in the commit that wrote it, not its
            // current number. A range recorded in that commit stays valid after later edits move
            // the line. The first covering entry in note order wins.
            if (entries.FirstOrDefault(e => e.Path == path && e.Covers(originalLine)) is not { } entry)
            {
                // The Recorded flag records why a line has no reason. True means the note has
                // entries for this path but none covers the line. False means the note says
                // nothing about this path.
                gaps.Add((line, commit, entries.Any(e => e.Path == path)));
                continue;
            }

            found.Add((blamedLine, entry));
        }

        return OutputCap.Cap(RenderForLines(path, startLine, endLine, found, gaps));
    }

    /// <summary>
    /// This reports the newest reason any recent commit recorded for the file, with no line
    /// matching.
    /// </summary>
    public async Task<string> LastReasonAsync(
        [Description("The file to ask about, relative to the repository root.")] string path,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Provide a path to ask about.";
        }

        // The log returns up to MaxHistory commits that touched the path, newest first. The first
        // commit whose note names the path wins, whatever lines that note covers.
        var log = await GitAsync(["log", $"-n{MaxHistory}", "--format=%H", "--", path], cancellationToken);
        if (!log.Ok)
        {
            return $"git reported an error:\n{OutputCap.Cap(log.Output)}";
        }

        // Removing empty entries drops the empty string left by git's trailing newline.
        var commits = log.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Dictionary<string, List<Entry>> notes = new(StringComparer.Ordinal);
        foreach (var commit in commits)
        {
            var entries = await EntriesForAsync(commit, notes, cancellationToken);
            if (entries.FirstOrDefault(e => e.Path == path) is { } entry)
            {
                return OutputCap.Cap(
                    $"Most recent recorded reason for {path}: {ReasonText(entry.Reason)} — commit {entry.Commit[..7]}, {RangeText(entry)}, recorded {entry.At}.");
            }
        }

        // No commits means git knows no history for this path.
        if (commits.Length == 0)
        {
            return $"No recorded reason for {path}.";
        }

        var scope = commits.Length == 1 ? "last commit" : $"last {commits.Length} commits";
        return $"No recorded reason for {path} in the {scope}.";
    }

    /// <summary>
    /// This lists the current lines whose writing commit has no covering reason. Consecutive lines
    /// are merged into regions.
    /// </summary>
    public async Task<string> UnreasonedLinesAsync(
        [Description("The file to check, relative to the repository root.")] string path,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return "Provide a path to check.";
        }

        (var blamed, var error) = await BlameAsync(path, null, null, cancellationToken);
        if (blamed is null)
        {
            if (error.Contains("no such path", StringComparison.Ordinal))
            {
                return $"There is no file at {path} in the repository.";
            }

            if (error.Length == 0)
            {
                return $"The file {path} has no lines.";
            }

            return $"git reported an error:\n{OutputCap.Cap(error)}";
        }

        Dictionary<string, List<Entry>> notes = new(StringComparer.Ordinal);
        List<int> unreasoned = [];
        foreach (var (line, commit, originalLine) in blamed)
        {
            // Thanks to short-circuiting, uncommitted lines never trigger a note read.
            if (commit == Uncommitted
                || !(await EntriesForAsync(commit, notes, cancellationToken))
                    .Any(e => e.Path == path && e.Covers(originalLine)))
            {
                unreasoned.Add(line);
            }
        }

        if (unreasoned.Count == 0)
        {
            return $"Every line of {path} has a recorded reason.";
        }

        // Collapse needs a non-empty list in ascending order. The count check above ensures it is
        // non-empty, and blame rows arrive in file order.
        var regions = Collapse(unreasoned);
        var listed = regions.Take(MaxRegions)
            .Select(region => region.Start == region.End
                ? region.Start.ToString(CultureInfo.InvariantCulture)
                : $"{region.Start}-{region.End}")
            .ToList();
        // For example, 45 regions list the first 40 and add "(and 5 more regions)".
        var more = regions.Count > MaxRegions ? $" (and {regions.Count - MaxRegions} more regions)" : string.Empty;
        return $"Lines of {path} with no recorded reason: {string.Join(", ", listed)}{more}.";
    }

    /// <summary>
    /// The tools as AI functions for the Reason stage.
    /// </summary>
    [RequiresUnreferencedCode("Builds AI functions from tool methods via reflection.")]
    public IReadOnlyList<AIFunction> ToFunctions() =>
    [
        AIFunctionFactory.Create(
            ReasonForLinesAsync,
            new AIFunctionFactoryOptions
            {
                Name = "reason_for_lines",
                Description = "Answer why specific lines exist: the reasons recorded for exactly the given range of a file, matched by the commit that wrote each line. Returns only those reasons, each with its commit and its recorded range; lines with no recorded reason are said so, and an unattributed change is named as one.",
            }),
        AIFunctionFactory.Create(
            LastReasonAsync,
            new AIFunctionFactoryOptions
            {
                Name = "last_reason",
                Description = "The most recent recorded reason for a file, without a line selection.",
            }),
        AIFunctionFactory.Create(
            UnreasonedLinesAsync,
            new AIFunctionFactoryOptions
            {
                Name = "unreasoned_lines",
                Description = "The regions of a file with no recorded reason, so the missing rationale is visible instead of assumed.",
            }),
    ];

    /// <summary>
    /// The reasons recorded in a commit's note, each with its recorded range. The first lookup of
    /// a commit reads git; the rest read this cache.
    /// </summary>
    private async Task<List<Entry>> EntriesForAsync(
        string commit,
        Dictionary<string, List<Entry>> notes,
        CancellationToken cancellationToken)
    {
        if (notes.TryGetValue(commit, out var cached))
        {
            return cached;
        }

        var note = await CodonNotes.NoteAsync(workspace, commit, options.CommandTimeout, cancellationToken);
        // A commit with no note parses to an empty list. That list is cached too, so git is not
        // asked again.
        var entries = ParseEntries(commit, note);
        notes[commit] = entries;
        return entries;
    }

    private static List<Entry> ParseEntries(string commit, string? note)
    {
        if (note is null)
        {
            return [];
        }

        List<Entry> entries = [];
        foreach (var line in note.Split('\n'))
        {
            // Blank lines, including the one after a trailing newline, carry no entry.
            if (line.Trim().Length == 0)
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(line);
                var root = document.RootElement;
                // Valid JSON that is not an object, such as an array or a number, is ignored.
                if (root.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                // A missing path becomes empty. That never matches, because callers reject
                // whitespace-only paths.
                entries.Add(new Entry(
                    commit,
                    CodonNotes.Str(root, "path") ?? string.Empty,
                    CodonNotes.GetIntProperty(root, "start"),
                    CodonNotes.GetIntProperty(root, "end"),
                    CodonNotes.Str(root, "reason") ?? string.Empty,
                    CodonNotes.Str(root, "at") ?? string.Empty));
            }
            catch (JsonException)
            {
                // A note line that is not JSON is skipped.
            }
        }

        return entries;
    }

    /// <summary>
    /// Porcelain blame of the working tree file, one record per output row in file order (so no
    /// line-number map is needed). Null with the git error when blame cannot answer, and null with
    /// an empty error when blame returned no lines.
    /// </summary>
    private async Task<(List<BlamedLine>? Lines, string Error)> BlameAsync(
        string path,
        int? startLine,
        int? endLine,
        CancellationToken cancellationToken)
    {
        var args = new List<string> { "blame", "--porcelain" };
        if (startLine is { } start)
        {
            // The range goes before "--" so git parses it as an option and not as a path. endLine
            // is always set whenever startLine is.
            args.Insert(1, $"-L {start},{endLine}");
        }

        args.AddRange(["--", path]);
        var blame = await GitAsync(args, cancellationToken);
        if (!blame.Ok)
        {
            return (null, blame.Output);
        }

        List<BlamedLine> lines = [];
        foreach (var outputLine in blame.Output.Split('\n'))
        {
            // Porcelain content rows start with a tab. Header rows such as "author ..." fail the
            // 40-hex check below, so only "<commit> <original> <final> [<count>]" rows become
            // records.
            if (outputLine.Length == 0 || outputLine[0] == '\t')
            {
                continue;
            }

            // The split is limited to 4 fields, so a trailing group count stays in fields[3] and
            // does not disturb the three fields read here.
            var fields = outputLine.Split(' ', 4);
            if (fields.Length >= 3
                && IsCommit(fields[0])
                && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var original)
                && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var line))
            {
                lines.Add(new BlamedLine(line, fields[0], original));
            }
        }

        // Callers treat a null list with an empty error as "no lines", not as a git failure.
        return (lines.Count == 0 ? null : lines, string.Empty);
    }

    /// <summary>
    /// Lines grouped into the recorded ranges answering for them, in file order. Contiguous
    /// lines sharing an entry are one group, so a range that moved as a block renders once.
    /// </summary>
    private static string RenderForLines(
        string path,
        int startLine,
        int endLine,
        List<(BlamedLine Line, Entry Entry)> found,
        List<(int Line, string Commit, bool? Recorded)> gaps)
    {
        if (found.Count == 0)
        {
            return $"No recorded reason for lines {startLine}-{endLine} of {path}.";
        }

        List<(int First, int Last, Entry Entry)> groups = [];
        for (var i = 0; i < found.Count; i++)
        {
            var firstLine = found[i].Line.Line;
            var lastLine = firstLine;
            var next = i + 1;
            while (next < found.Count
                   && found[next].Line.Line == lastLine + 1
                   && ReferenceEquals(found[next].Entry, found[i].Entry))
            {
                lastLine = found[next].Line.Line;
                next++;
            }

            groups.Add((firstLine, lastLine, found[i].Entry));
            i = next - 1;
        }

        StringBuilder builder = new($"Reasons for lines {startLine}-{endLine} of {path}:\n");
        foreach (var (first, last, entry) in groups.Take(MaxListedGroups))
        {
            // The first seven characters of the commit are printed. Parsed commits are always 40
            // characters long.
            builder.Append("- ").Append(LineLabel(first, last)).Append(" — commit ").Append(entry.Commit[..7]).Append(' ');
            // A recorded range that reaches outside the rendered group is shown with its own
            // bounds. This makes clear that the reason was written for a wider span.
            if (entry.Start is null)
            {
                builder.Append("(whole file) ");
            }
            else if (entry.Start < first || (entry.End ?? entry.Start) > last)
            {
                builder.Append(CultureInfo.InvariantCulture, $"(recorded for lines {entry.Start}-{entry.End ?? entry.Start}) ");
            }

            builder.AppendLine(ReasonText(entry.Reason));
        }

        if (groups.Count > MaxListedGroups)
        {
            builder.AppendLine(CultureInfo.InvariantCulture, $"- and {groups.Count - MaxListedGroups} more line groups");
        }

        if (gaps.Count > 0)
        {
            builder.AppendLine("No recorded reason for:");
            foreach (var (line, commit, recorded) in gaps.Take(MaxListedGaps))
            {
                builder.Append("- line ").Append(line).Append(" — ");
                if (recorded is null)
                {
                    builder.Append("not yet committed");
                }
                else
                {
                    builder.Append("commit ").Append(commit[..7]).Append(": ")
                        .Append(recorded.Value
                            ? "the commit's note does not cover this line"
                            : "the commit that wrote it has no note for this file");
                }

                builder.AppendLine();
            }

            if (gaps.Count > MaxListedGaps)
            {
                builder.AppendLine(CultureInfo.InvariantCulture, $"- and {gaps.Count - MaxListedGaps} more lines");
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Line numbers grouped into inclusive runs of consecutive numbers.
    /// </summary>
    private static List<(int Start, int End)> Collapse(List<int> lines)
    {
        List<(int Start, int End)> regions = [];
        // The list must be non-empty, because lines[0] is read unguarded.
        var start = lines[0];
        var end = lines[0];
        for (var i = 1; i < lines.Count; i++)
        {
            if (lines[i] == end + 1)
            {
                end = lines[i];
                continue;
            }

            regions.Add((start, end));
            start = end = lines[i];
        }

        regions.Add((start, end));
        return regions;
    }

    /// <summary>
    /// Uncommitted also passes this check, which is why callers compare against it explicitly.
    /// </summary>
    private static bool IsCommit(string token) => token.Length == 40 && token.All(Uri.IsHexDigit);

    private static string LineLabel(int first, int last) =>
        first == last ? $"line {first}" : $"lines {first}-{last}";

    private static string RangeText(Entry entry) =>
        entry.Start is { } s ? $"lines {s}-{entry.End ?? s}" : "whole file";

    /// <summary>
    /// Turns the notes' internal vocabulary into prose a reader can act on: a recorded reason
    /// "unattributed" is a record that codon could not say why a change was made, and presenting
    /// the word as if it were a reason would let it win over rationale that exists somewhere.
    /// </summary>
    private static string ReasonText(string reason) =>
        reason == "unattributed"
            ? "no recorded reason — the change that introduced it was unattributed"
            : reason;

    /// <summary>
    /// The -C option points git at the workspace no matter what the process's current directory is.
    /// Every git call is bounded by the configured command timeout.
    /// </summary>
    private Task<ProcessResult> GitAsync(IReadOnlyList<string> args, CancellationToken cancellationToken) =>
        ProcessRunner.RunAsync(
            "git",
            ["-C", workspace, .. args],
            cancellationToken,
            timeout: options.CommandTimeout);
}
