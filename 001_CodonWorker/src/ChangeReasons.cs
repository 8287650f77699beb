/*
 * Records why an agent touched each file, parses a staged git diff into changed files with their
 * line ranges, and joins the two into a ChangeNote. Reasons come in through Record (whole file) or
 * Annotate (a line range), and every reason is trimmed and passed through the scrub delegate.
 * BuildNote takes StagedDiff.Parse's output and matches each hunk to the latest entry that covers
 * it. It also emits leftover entries and lists the paths that have no reason at all. VerifiedPush
 * bundles the results of a push.
 */
using System.Globalization;
using System.Text;

namespace Codon.Worker;

/// <summary>Why each file was touched, as the agent reported it, or <c>unattributed</c>.</summary>
public sealed class ChangeReasons(string jobId, string agent, Func<string, string> scrub)
{
    public const string Unattributed = "unattributed";
    /// <summary>
    /// Start and End are null for a whole-file entry. Annotation marks entries from Annotate, which
    /// BuildNote still reports for paths absent from the diff.
    /// </summary>
    private sealed record Entry(string Path, string Reason, int? Start, int? End, string At, bool Annotation);
    private readonly List<Entry> _entries = [];

    public void Record(string path, string reason) =>
        _entries.Add(new Entry(path, scrub(reason.Trim()), null, null, Now(), false));

    /// <summary>Note a reason for a line range of a file; a missing or invalid bound falls back to the other.</summary>
    public void Annotate(string path, string reason, int? startLine = null, int? endLine = null)
    {
        // Bounds below 1 become null. For example, (0, 5) leaves only End, so both become 5, and
        // (9, 4) is swapped to 4–9.
        startLine = startLine >= 1 ? startLine : null;
        endLine = endLine >= 1 ? endLine : null;
        if (startLine is not null && endLine is not null && endLine < startLine)
            (startLine, endLine) = (endLine, startLine);
        else startLine ??= endLine;
        // When both bounds are null they stay null, so the annotation becomes a whole-file entry.
        endLine ??= startLine;
        _entries.Add(new Entry(path, scrub(reason.Trim()), startLine, endLine, Now(), true));
    }

    public ChangeNote BuildNote(IReadOnlyList<ChangedFile> changed)
    {
        var lines = new List<string>();
        var missing = new List<string>();
        foreach (var file in changed)
        {
            var entries = EntriesFor(file.Path);
            // A path counts as missing only when it has no entry at all, not when just some of its
            // hunks go unattributed.
            if (entries.Count == 0) missing.Add(file.Path);
            if (file.Ranges.Count == 0)
            {
                // A file without hunks: attribute it to a whole-file entry, else its latest entry.
                int at = Match(entries, null);
                // Entries are kept in insertion order, so the last index is the most recent
                // reason.
                if (at < 0 && entries.Count > 0) at = entries.Count - 1;
                lines.Add(Line(file.Path, null, null, at >= 0 ? entries[at].Reason : Unattributed, at >= 0 ? entries[at].At : Now()));
                continue;
            }
            // Marks which entries some hunk matched, so that unmatched ranged entries can still be
            // emitted afterwards.
            var used = new bool[entries.Count];
            foreach (var range in file.Ranges)
            {
                int at = Match(entries, range);
                if (at >= 0) used[at] = true;
                lines.Add(Line(file.Path, range.Start, range.End, at >= 0 ? entries[at].Reason : Unattributed, at >= 0 ? entries[at].At : Now()));
            }
            // Ranged entries that matched no hunk of the diff.
            for (var i = 0; i < entries.Count; i++)
                if (entries[i].Start is not null && !used[i]) lines.Add(Line(file.Path, entries[i].Start, entries[i].End, entries[i].Reason, entries[i].At));
        }
        // Annotated files that are absent from the diff: note their reasons so they aren't lost.
        var changedPaths = changed.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        // Only Annotate entries are carried over here; Record entries for paths outside the diff
        // are dropped.
        foreach (var entry in _entries.Where(e => e.Annotation && !changedPaths.Contains(e.Path)))
            lines.Add(Line(entry.Path, entry.Start, entry.End, entry.Reason, entry.At));
        return new ChangeNote(lines, missing);
    }

    private List<Entry> EntriesFor(string path) => _entries.Where(entry => entry.Path == path).ToList();

    /// <summary>The latest entry that covers the whole file or overlaps the range; -1 if none.</summary>
    private static int Match(List<Entry> entries, FileRange? range)
    {
        // Scanning backwards makes the latest entry win. A whole-file entry matches any range,
        // while a null range matches only whole-file entries. Overlap is inclusive: an entry
        // covering 4–9 matches a hunk covering 9–12.
        for (var i = entries.Count - 1; i >= 0; i--)
            if (entries[i].Start is null || (range is not null && entries[i].Start <= range.End && entries[i].End >= range.Start))
                return i;
        return -1;
    }

    private static string Now() => CodonNotes.Now();
    private string Line(string path, int? start, int? end, string reason, string at) =>
        CodonNotes.Line(path, start, end, reason, at, jobId, agent);
}

public static class StagedDiff
{
    /// <summary>
    /// Takes the new path from git's brace rename form, from a quoted b/ path (group q) or from a
    /// plain b/ path.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex FileHeader = new(
        "^diff --git \"?a/(?:\\{.+ => (?<new>[^}]+)\\}|.+ (?:\"b/(?<q>.+)\"|b/(?<new>.+)))$", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex HunkHeader = new(
        @"^@@ -\d+(?:,\d+)? \+(?<start>\d+)(?:,(?<count>\d+))? @@", System.Text.RegularExpressions.RegexOptions.Compiled);
    private static readonly System.Text.RegularExpressions.Regex BinaryHeader = new(
        "^Binary files (?:a/.+|/dev/null) and (?:b/(?<new>.+)|/dev/null)", System.Text.RegularExpressions.RegexOptions.Compiled);

    public static IReadOnlyList<ChangedFile> Parse(string diff)
    {
        var files = new List<ChangedFile>();
        string? path = null;
        var deleted = false;
        var ranges = new List<FileRange>();
        void Commit()
        {
            if (path is not null) files.Add(new ChangedFile(path, ranges.ToList()));
            ranges = [];
        }
        var binary = false;
        // Each file header commits the previous file and resets the deleted and binary flags, so
        // this state applies only to the current file.
        foreach (var line in diff.Split('\n'))
        {
            var header = FileHeader.Match(line);
            if (header is { Success: true })
            {
                Commit();
                // Git quotes paths that carry unusual bytes.
                path = Unquote(header.Groups["q"].Success ? "\"" + header.Groups["q"].Value + "\"" : header.Groups["new"].Value);
                deleted = false;
                binary = false;
                continue;
            }
            if (line.StartsWith("+++ ", StringComparison.Ordinal))
            {
                // A deleted file keeps its path but collects no hunks, so it is committed with an
                // empty range list.
                deleted = line.StartsWith("+++ /dev/null", StringComparison.Ordinal);
                continue;
            }
            // A binary file has no hunks: it keeps an empty range list.
            var binaryFile = BinaryHeader.Match(line);
            if (binaryFile is { Success: true })
            {
                binary = true;
                continue;
            }
            // Hunk headers before the first file header, or in deleted or binary files, are
            // ignored.
            if (path is null || deleted || binary) continue;
            var hunk = HunkHeader.Match(line);
            if (hunk is { Success: true })
            {
                var start = int.Parse(hunk.Groups["start"].Value, CultureInfo.InvariantCulture);
                // A missing count means one line. For example, "+10,4" gives 10–13 and "+7,0"
                // gives 7–7.
                var count = hunk.Groups["count"].Success ? int.Parse(hunk.Groups["count"].Value, CultureInfo.InvariantCulture) : 1;
                // A pure deletion (+a,0) still touches the line beside it.
                if (count == 0) ranges.Add(new FileRange(start, start));
                else ranges.Add(new FileRange(start, start + count - 1));
            }
        }
        Commit();
        return files;
    }

    /// <summary>Undo git's C-style quoting of odd pathnames (backslash escapes, octal for other bytes, UTF-8).</summary>
    private static string Unquote(string path)
    {
        // Unquoted paths are returned unchanged.
        if (path.Length < 2 || path[0] != '"' || path[^1] != '"') return path;
        var inner = path[1..^1];
        if (!inner.Contains('\\')) return inner;
        var bytes = new List<byte>(inner.Length);
        for (var i = 0; i < inner.Length; i++)
        {
            // A trailing lone backslash is kept as a literal character.
            if (inner[i] != '\\' || i + 1 >= inner.Length) { bytes.Add((byte)inner[i]); continue; }
            i++;
            if (inner[i] is >= '0' and <= '7')
            {
                var octal = inner[i].ToString();
                // Reads up to three octal digits per byte. For example, \303\251 gives bytes C3
                // A9, which decode as UTF-8 to é.
                while (octal.Length < 3 && i + 1 < inner.Length && inner[i + 1] is >= '0' and <= '7')
                    octal += inner[++i];
                bytes.Add((byte)Convert.ToInt32(octal, 8));
            }
            else bytes.Add((byte)(inner[i] switch
            {
                'n' => '\n', 't' => '\t', 'r' => '\r', 'a' => '\a', 'b' => '\b', 'f' => '\f', 'v' => '\v',
                _ => inner[i],
            }));
        }
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}

public sealed record VerifiedPush(ProcessResult Push, ProcessResult? NotesPush, string RemoteSha, string LocalSha, string RemoteShaBefore)
{
    /// <summary>
    /// Success and output reflect only the main push; NotesPush does not affect Ok.
    /// </summary>
    public bool Ok => Push.Ok;
    public string Output => Push.Output;
}
