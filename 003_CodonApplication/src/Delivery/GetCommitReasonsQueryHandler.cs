using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Contracts.Delivery;
using Codon.Contracts.Providers;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>Lists the commit reasons for a file range, newest first.</summary>
/// <remarks>
/// When the queried lines can be attributed at the reference, reasons are narrowed to those whose commit
/// produced the queried lines; when they cannot, the path's recorded reasons are returned unfiltered.
/// When every recorded reason is filtered away, the reasons exist but no recorded commit produced the
/// queried lines — that is a distinct outcome from not being recorded at all.
/// </remarks>
public sealed class GetCommitReasonsQueryHandler : IQueryHandler<GetCommitReasonsQuery, CommitReasonQueryResult>
{
    private readonly IGitCodeReader _reader;
    private readonly ICommitReasonRepository _reasons;
    private readonly IProjectAccessPolicy _access;

    public GetCommitReasonsQueryHandler(IGitCodeReader reader, ICommitReasonRepository reasons, IProjectAccessPolicy access)
    {
        _reader = reader;
        _reasons = reasons;
        _access = access;
    }

    public async Task<CommitReasonQueryResult> HandleAsync(GetCommitReasonsQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        // Both bounds are inclusive and 1-based, so a single line such as 5..5 is valid; zero,
        // negative or reversed ranges are rejected before any repository call.
        if (query.StartLine < 1 || query.EndLine < query.StartLine)
        {
            throw new DomainException("The queried line range is invalid.");
        }

        // The reference is probed first because the file read returns null both for a missing
        // reference and for a missing file, and only this probe tells them apart.
        await CommitReasonQueries.EnsureReferenceAsync(_reader, query.ProjectId, query.Reference, cancellationToken);
        if (await _reader.ReadFileAsync(query.ProjectId.Value, query.Reference, query.Path, cancellationToken) is null)
        {
            throw CommitReasonQueries.MissingFile(query.Path, query.Reference);
        }

        var records = await _reasons.ListForPathAsync(query.ProjectId, query.Path, cancellationToken);
        // No reasons recorded for the path gives HasRecordedReason false, which callers can tell apart from
        // HasRecordedReason true with an empty list.
        if (records.Count == 0)
        {
            return new(HasRecordedReason: false, Reasons: []);
        }

        // Narrow to the reasons whose commit produced the queried lines; when the lines cannot
        // be attributed, the path's recorded reasons are returned unfiltered rather than hidden
        // behind a misleading "no reasons" signal.
        var blame = await CommitReasonQueries.BlameAsync(_reader, query.ProjectId, query.Reference, query.Path, query.StartLine, query.EndLine, cancellationToken);
        var commits = blame?.Select(hunk => hunk.CommitSha).Distinct().ToHashSet(StringComparer.Ordinal);
        // When blame is null, every recorded reason for the path is kept. Otherwise only reasons
        // whose commit appears in the blame hunks survive.
        var attributed = blame is null ? records : records.Where(record => commits!.Contains(record.CommitSha)).ToList();
        // The range filter runs after the commit filter, so a reason with open start or end still
        // matches any queried range.
        var views = attributed
            .Where(record => CommitReasonQueries.Intersects(record, query.StartLine, query.EndLine))
            .Select(CommitReasonQueries.ToView)
            .ToArray();

        // HasRecordedReason stays true even when every reason was filtered away, because reasons exist but no
        // recorded commit produced these lines.
        return new(HasRecordedReason: true, Reasons: views);
    }
}
