/*
 * Returns the newest recorded commit reason for a path, after access is checked and the file is
 * confirmed to exist at the reference; with no records it returns null.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Providers;
using Codon.Contracts.Delivery;
using Codon.Domain.Common;

namespace Codon.Application.Delivery;

/// <summary>Returns the most recently recorded reason for a file, at any line.</summary>
public sealed class GetLastCommitReasonQueryHandler : IQueryHandler<GetLastCommitReasonQuery, CommitReasonView?>
{
    private readonly IGitCodeReader _reader;
    private readonly ICommitReasonRepository _reasons;
    private readonly IProjectAccessPolicy _access;

    public GetLastCommitReasonQueryHandler(IGitCodeReader reader, ICommitReasonRepository reasons, IProjectAccessPolicy access)
    {
        _reader = reader;
        _reasons = reasons;
        _access = access;
    }

    public async Task<CommitReasonView?> HandleAsync(GetLastCommitReasonQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        await CommitReasonQueries.EnsureFileAsync(_reader, query.ProjectId, query.Reference, query.Path, cancellationToken);
        var records = await _reasons.ListForPathAsync(query.ProjectId, query.Path, cancellationToken);
        // Records are listed by path, not by reference, so reasons from any commit count;
        // RecordedAt decides first and CreatedAt breaks ties between reasons recorded at the same
        // moment.
        return records.Count == 0
            ? null
            : records.OrderByDescending(record => record.RecordedAt).ThenByDescending(record => record.CreatedAt).Select(CommitReasonQueries.ToView).First();
    }
}
