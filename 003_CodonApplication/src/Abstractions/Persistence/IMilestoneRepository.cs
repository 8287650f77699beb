using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Abstractions.Persistence;

public interface IMilestoneRepository
{
    Task<Milestone> GetAsync(MilestoneId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every milestone of the project, with no cap. The navigation search uses SearchAsync instead,
    /// which bounds its results by a limit.
    /// </summary>
    Task<IReadOnlyList<Milestone>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches many milestones in one query. Ids with no milestone simply don't appear, so compare
    /// counts when every id must exist.
    /// </summary>
    Task<IReadOnlyList<Milestone>> ListByIdsAsync(IReadOnlyCollection<MilestoneId> ids, CancellationToken cancellationToken = default);

    /// <summary>Milestones whose name contains <paramref name="term"/>, case- and accent-insensitive,
    /// most recently changed first, at most <paramref name="limit"/> — the milestones behind the navigation
    /// search. Blank term or empty scope → empty. The name translates up front (<c>pg_trgm</c>-indexed,
    /// so it scales); the bounded pull then runs the same case-folding per-platform fold as every other
    /// search — see Enumerable for why case-insensitive LIKE can't translate on PostgreSQL. Scoped to the
    /// caller's readable projects by the caller.</summary>
    Task<IReadOnlyList<Milestone>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default);
    void Add(Milestone milestone);
    void Remove(Milestone milestone);
}
