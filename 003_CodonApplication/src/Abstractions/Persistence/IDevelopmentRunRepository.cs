using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Persisted development runs. Single-run lookups return <c>null</c> when no matching run exists.
/// </summary>
public interface IDevelopmentRunRepository
{
    /// <summary>
    /// Returns null when no run has this id, like the other single-run lookups.
    /// </summary>
    Task<DevelopmentRun?> GetAsync(DevelopmentRunId id, CancellationToken cancellationToken = default);

    /// <summary>The milestone's active run, if any.</summary>
    Task<DevelopmentRun?> GetActiveByMilestoneAsync(MilestoneId milestoneId, CancellationToken cancellationToken = default);

    /// <summary>The newest persisted run for <paramref name="milestoneId"/>.</summary>
    Task<DevelopmentRun?> GetLatestByMilestoneAsync(MilestoneId milestoneId, CancellationToken cancellationToken = default);

    /// <summary>The newest persisted run for <paramref name="projectId"/>.</summary>
    Task<DevelopmentRun?> GetLatestByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>The newest persisted run for each requested project.</summary>
    Task<IReadOnlyList<DevelopmentRun>> ListLatestByProjectsAsync(
        IReadOnlyCollection<ProjectId> projectIds,
        CancellationToken cancellationToken = default);

    /// <summary>Lists currently running runs.</summary>
    Task<IReadOnlyList<DevelopmentRun>> ListRunningAsync(CancellationToken cancellationToken = default);

    /// <summary>Lists active runs.</summary>
    Task<IReadOnlyList<DevelopmentRun>> ListActiveAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The project-scoped form of ListActiveAsync; it returns only active runs that belong to
    /// projectId.
    /// </summary>
    Task<IReadOnlyList<DevelopmentRun>> ListActiveByProjectAsync(
        ProjectId projectId,
        CancellationToken cancellationToken = default);

    /// <summary>Lists runs whose identities are in <paramref name="runIds"/>.</summary>
    Task<IReadOnlyList<DevelopmentRun>> ListByIdsAsync(
        IReadOnlyCollection<DevelopmentRunId> runIds,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike every lookup, Add is synchronous, takes no cancellation token and returns nothing, so
    /// it reports no persistence outcome to the caller.
    /// </summary>
    void Add(DevelopmentRun run);

    /// <summary>
    /// The run's local credential, or <c>null</c> when none is available.
    /// </summary>
    Task<RunLocalCredential?> GetLocalCredentialAsync(DevelopmentRunId id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears a run's stored local credential.
    /// </summary>
    Task ClearLocalCredentialAsync(DevelopmentRunId id, CancellationToken cancellationToken = default);
}
