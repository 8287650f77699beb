/*
 * Serves a refs query: the access policy is checked for the query's project, and the repository
 * read service is called only when that check returns null.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryRefsHandler : IQueryHandler<GetRepositoryRefsQuery, GitCodeResult<GitRefListing>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositoryRefsHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitRefListing>> HandleAsync(GetRepositoryRefsQuery query, CancellationToken cancellationToken)
    {
        var access = await _access.EnsureAccessAsync<GitRefListing>(query.ProjectId, cancellationToken);
        if (access is not null)
        {
            return access;
        }

        // Reached only after the check returned null; the whole query is handed to the read
        // service.
        return await _repository.GetRefsAsync(query, cancellationToken);
    }
}
