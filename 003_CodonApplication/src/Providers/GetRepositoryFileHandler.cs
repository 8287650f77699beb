/*
 * Serves a file-window query: the project access policy is consulted first, and the shared
 * repository read service handles the query only when the policy returns nothing.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryFileHandler : IQueryHandler<GetRepositoryFileQuery, GitCodeResult<GitFileWindow>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositoryFileHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitFileWindow>> HandleAsync(GetRepositoryFileQuery query, CancellationToken cancellationToken)
    {
        var access = await _access.EnsureAccessAsync<GitFileWindow>(query.ProjectId, cancellationToken);
        // A non-null policy result is the final answer, so a refused project never reaches the
        // repository read.
        if (access is not null)
        {
            return access;
        }

        return await _repository.GetFileAsync(query, cancellationToken);
    }
}
