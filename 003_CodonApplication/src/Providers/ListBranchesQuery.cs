/*
 * Lists a project's Git branches. The handler first awaits the project access check, then passes
 * the project id's raw value to the code reader and returns its list unchanged.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Codon.Domain.Common;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed record ListBranchesQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<GitBranch>>;

public sealed class ListBranchesQueryHandler : IQueryHandler<ListBranchesQuery, IReadOnlyList<GitBranch>>
{
    private IGitCodeReader _reader;
    private IProjectAccessPolicy _access;

    public ListBranchesQueryHandler(IGitCodeReader reader, IProjectAccessPolicy access)
    {
        _reader = reader; _access = access;
    }

    public async Task<IReadOnlyList<GitBranch>> HandleAsync(ListBranchesQuery query, CancellationToken cancellationToken)
    {
        // This runs before the read, so an exception from the access policy ends the call without
        // contacting the reader.
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);
        return await _reader.ListBranchesAsync(query.ProjectId.Value, cancellationToken);
    }
}
