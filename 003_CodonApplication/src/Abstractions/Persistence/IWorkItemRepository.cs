using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Abstractions.Persistence;

public interface IWorkItemRepository
{
    Task<WorkItem> GetAsync(WorkItemId id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Every work item of the project, with no cap. Search results should come from SearchAsync and
    /// its limit.
    /// </summary>
    Task<IReadOnlyList<WorkItem>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Fetches the work items of several milestones in one query instead of one round trip per
    /// milestone.
    /// </summary>
    Task<IReadOnlyList<WorkItem>> ListByMilestoneIdsAsync(IReadOnlyCollection<MilestoneId> milestoneIds, CancellationToken cancellationToken = default);

    /// <summary>Work items whose name or description contains <paramref name="term"/>, case- and
    /// accent-insensitive, most recently changed first, at most <paramref name="limit"/> — the work behind
    /// the navigation search's result links and the drill's row capacity. Blank term or empty scope →
    /// empty. The name matches trigram-backed while the long-text description fold decides by the
    /// query's own plan (see Enumerable for the translation trap and ranking note).</summary>
    Task<IReadOnlyList<WorkItem>> SearchAsync(IReadOnlyCollection<ProjectId> projectIds, string term, int limit, CancellationToken cancellationToken = default);
    void Add(WorkItem workItem);
    void Remove(WorkItem workItem);
}
