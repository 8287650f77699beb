/*
 * Runs a repository search for a query after confirming project access, using the same
 * access-then-read order as the other repository handlers.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositorySearchHandler : IQueryHandler<GetRepositorySearchQuery, GitCodeResult<GitSearchListing>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositorySearchHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitSearchListing>> HandleAsync(GetRepositorySearchQuery query, CancellationToken cancellationToken)
    {
        var access = await _access.EnsureAccessAsync<GitSearchListing>(query.ProjectId, cancellationToken);
        // A non-null access result is typed as a search-listing result, so it can be returned
        // directly without a search being run.
        if (access is not null)
        {
            return access;
        }

        return await _repository.SearchAsync(query, cancellationToken);
    }
}
