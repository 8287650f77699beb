/*
 * Each of the four handlers answers a repository query by first running the project access policy
 * against the query's ProjectId and then, only if that check yields null, passing the query to the
 * shared RepositoryReadService. The access check and the repository read return the same
 * GitCodeResult type, so callers get either outcome through one return value.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Access;
using Codon.Contracts.Providers;

namespace Codon.Application.Providers;

public sealed class GetRepositoryBlameHandler(
    IProjectAccessPolicy access,
    RepositoryReadService repository)
    : IQueryHandler<GetRepositoryBlameQuery, GitCodeResult<GitBlameListing>>
{
    public async Task<GitCodeResult<GitBlameListing>> HandleAsync(
        GetRepositoryBlameQuery query,
        CancellationToken cancellationToken)
    {
        // The access result is awaited first. Any non-null value becomes the answer, and
        // GetBlameAsync is never called; only null lets the read run. The type argument on
        // EnsureAccessAsync must match the handler's result type for ?? to compile.
        return await access.EnsureAccessAsync<GitBlameListing>(query.ProjectId, cancellationToken)
            ?? await repository.GetBlameAsync(query, cancellationToken);
    }
}

public sealed class GetRepositoryCommitHandler(
    IProjectAccessPolicy access,
    RepositoryReadService repository)
    : IQueryHandler<GetRepositoryCommitQuery, GitCodeResult<GitCommitDetail>>
{
    public async Task<GitCodeResult<GitCommitDetail>> HandleAsync(
        GetRepositoryCommitQuery query,
        CancellationToken cancellationToken)
    {
        // Same gate as blame: the commit lookup runs only when the access check returns null.
        return await access.EnsureAccessAsync<GitCommitDetail>(query.ProjectId, cancellationToken)
            ?? await repository.GetCommitAsync(query, cancellationToken);
    }
}

public sealed class GetRepositoryCommitDiffHandler(
    IProjectAccessPolicy access,
    RepositoryReadService repository)
    : IQueryHandler<GetRepositoryCommitDiffQuery, GitCodeResult<GitCommitDiff>>
{
    public async Task<GitCodeResult<GitCommitDiff>> HandleAsync(
        GetRepositoryCommitDiffQuery query,
        CancellationToken cancellationToken)
    {
        // The diff is read only after the access check returns null.
        return await access.EnsureAccessAsync<GitCommitDiff>(query.ProjectId, cancellationToken)
            ?? await repository.GetCommitDiffAsync(query, cancellationToken);
    }
}

public sealed class GetRepositoryComparisonHandler(
    IProjectAccessPolicy access,
    RepositoryReadService repository)
    : IQueryHandler<GetRepositoryComparisonQuery, GitCodeResult<GitRefComparison>>
{
    public async Task<GitCodeResult<GitRefComparison>> HandleAsync(
        GetRepositoryComparisonQuery query,
        CancellationToken cancellationToken)
    {
        // A non-null access result here also skips the comparison read.
        return await access.EnsureAccessAsync<GitRefComparison>(query.ProjectId, cancellationToken)
            ?? await repository.GetComparisonAsync(query, cancellationToken);
    }
}
