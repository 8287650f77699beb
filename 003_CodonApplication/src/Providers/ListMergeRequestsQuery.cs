/*
 * Lists a project's merge requests in the same way: the access check is awaited first, then the
 * reader gets the project id's raw value and the optional state filter.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codon.Domain.Common;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;

namespace Codon.Application.Providers;

public sealed record ListMergeRequestsQuery(ProjectId ProjectId, string? State) : IQuery<IReadOnlyList<GitMergeRequest>>;

public sealed class ListMergeRequestsQueryHandler : IQueryHandler<ListMergeRequestsQuery, IReadOnlyList<GitMergeRequest>>
{
    private IGitCodeReader _reader;
    private IProjectAccessPolicy _access;

    public ListMergeRequestsQueryHandler(IGitCodeReader reader, IProjectAccessPolicy access)
    {
        _reader = reader; _access = access;
    }

    public async Task<IReadOnlyList<GitMergeRequest>> HandleAsync(ListMergeRequestsQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        // State is forwarded as given, null included. This handler neither checks nor defaults it,
        // and it returns the reader's list unchanged.
        return await _reader.ListMergeRequestsAsync(query.ProjectId.Value, query.State, cancellationToken);
    }
}
