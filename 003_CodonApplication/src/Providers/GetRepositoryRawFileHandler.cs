/*
 * Serves a raw-file query after the project access check, returning the check's result when it is
 * non-null and otherwise the repository's raw file.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryRawFileHandler : IQueryHandler<GetRepositoryRawFileQuery, GitCodeResult<GitRawFile>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositoryRawFileHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitRawFile>> HandleAsync(GetRepositoryRawFileQuery query, CancellationToken cancellationToken)
    {
        var access = await _access.EnsureAccessAsync<GitRawFile>(query.ProjectId, cancellationToken);
        if (access is not null)
        {
            return access;
        }

        // Unlike the sibling handlers, the query's project, reference and path are passed as
        // separate arguments rather than the query itself.
        return await _repository.GetRawFileAsync(query.ProjectId, query.Reference, query.Path, cancellationToken);
    }
}
