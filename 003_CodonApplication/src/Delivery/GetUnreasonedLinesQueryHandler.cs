/*
 * Finds the uncovered line ranges of a file at a reference. It counts the file's lines, marks
 * covered lines in a boolean array from the path's recorded reasons, and then Gaps collapses the
 * unmarked lines into ranges. When blame is available, a reason covers only the lines its commit
 * still owns; when blame fails, every recorded range counts and the result reports that
 * attribution was not used.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Which lines of a file lack a recorded reason, from line attribution and recorded ranges.</summary>
public sealed class GetUnreasonedLinesQueryHandler : IQueryHandler<GetUnreasonedLinesQuery, UnreasonedLinesResult>
{
    private readonly IGitCodeReader _reader;
    private readonly ICommitReasonRepository _reasons;
    private readonly IProjectAccessPolicy _access;

    public GetUnreasonedLinesQueryHandler(IGitCodeReader reader, ICommitReasonRepository reasons, IProjectAccessPolicy access)
    {
        _reader = reader;
        _reasons = reasons;
        _access = access;
    }

    public async Task<UnreasonedLinesResult> HandleAsync(GetUnreasonedLinesQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        var file = await CommitReasonQueries.EnsureFileAsync(_reader, query.ProjectId, query.Reference, query.Path, cancellationToken);
        // Counts lines as the newline count plus one for an unterminated last line: "a\nb" and
        // "a\nb\n" both give 2, and empty content gives 0.
        var totalLines = file.Content.Length == 0
            ? 0
            : file.Content.Count(character => character == '\n') + (file.Content[^1] == '\n' ? 0 : 1);

        var records = await _reasons.ListForPathAsync(query.ProjectId, query.Path, cancellationToken);
        // Indexed by line number, so slot 0 is unused; an empty file skips blame and is still
        // reported as attributed.
        var covered = new bool[totalLines + 1];
        var attributedByBlame = true;
        if (totalLines > 0)
        {
            var blame = await CommitReasonQueries.BlameAsync(_reader, query.ProjectId, query.Reference, query.Path, 1, totalLines, cancellationToken);
            if (blame is null)
            {
                attributedByBlame = false;
                foreach (var record in records)
                {
                    Mark(covered, record.StartLine ?? 1, record.EndLine ?? totalLines, totalLines);
                }
            }
            else
            {
                foreach (var hunk in blame)
                {
                    foreach (var record in records.Where(record => record.CommitSha == hunk.CommitSha))
                    {
                        Mark(covered, Math.Max(hunk.StartLine, record.StartLine ?? 1), Math.Min(hunk.EndLine, record.EndLine ?? totalLines), totalLines);
                    }
                }
            }
        }

        return new(totalLines, Gaps(covered, totalLines), attributedByBlame);
    }

    private static void Mark(bool[] covered, int start, int end, int totalLines)
    {
        for (var line = Math.Max(start, 1); line <= Math.Min(end, totalLines); line++)
        {
            covered[line] = true;
        }
    }

    private static List<UnreasonedLineRange> Gaps(bool[] covered, int totalLines)
    {
        var ranges = new List<UnreasonedLineRange>();
        var gapStart = 0;
        for (var line = 1; line <= totalLines; line++)
        {
            if (covered[line])
            {
                if (gapStart != 0)
                {
                    ranges.Add(new(gapStart, line - 1));
                    gapStart = 0;
                }
            }
            else if (gapStart == 0)
            {
                gapStart = line;
            }
        }

        if (gapStart != 0)
        {
            ranges.Add(new(gapStart, totalLines));
        }

        return ranges;
    }
}
