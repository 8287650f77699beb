/*
 * Serves a history query by awaiting the project access check and then, if that check yields no
 * result, passing the whole query to the repository read service.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryHistoryHandler : IQueryHandler<GetRepositoryHistoryQuery, GitCodeResult<GitHistoryListing>>
{
    private readonly IProjectAccessPolicy _access;
    private readonly RepositoryReadService _repository;

    public GetRepositoryHistoryHandler(IProjectAccessPolicy access, RepositoryReadService repository)
    {
        _access = access;
        _repository = repository;
    }

    public async Task<GitCodeResult<GitHistoryListing>> HandleAsync(GetRepositoryHistoryQuery query, CancellationToken cancellationToken)
    {
        var access = await _access.EnsureAccessAsync<GitHistoryListing>(query.ProjectId, cancellationToken);
        // Any non-null check result is returned unchanged, so the check must precede the history
        // read.
        if (access is not null)
        {
            return access;
        }

        return await _repository.GetHistoryAsync(query, cancellationToken);
    }
}
