/*
 * Serves a tree-listing query by checking project access first and delegating to the repository
 * read service only when that check produces no result.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryTreeHandler : IQueryHandler<GetRepositoryTreeQuery, GitCodeResult<GitTreeListing>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositoryTreeHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitTreeListing>> HandleAsync(GetRepositoryTreeQuery query, CancellationToken cancellationToken)
    {
        // The generic argument types the policy's non-null result to match this handler's return
        // type, so it can be returned as is.
        var access = await _access.EnsureAccessAsync<GitTreeListing>(query.ProjectId, cancellationToken);
        if (access is not null)
        {
            return access;
        }

        return await _repository.GetTreeAsync(query, cancellationToken);
    }
}
