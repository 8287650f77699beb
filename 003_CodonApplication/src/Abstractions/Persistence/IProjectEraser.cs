using Codon.Domain.Common;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// The cascading delete that permanently removes a project and everything it owns (milestones, work
/// items, runs, jobs, worker records) — a single bulk database operation rather than tracked-entity
/// deletion, which at the owned-graph scale exceeds EF Core's change-tracker limits.
/// </summary>
public interface IProjectEraser
{
    /// <summary>
    /// Irreversible. The owned graph is deleted in bulk, bypassing the change tracker, so any
    /// already-loaded entities of the project no longer match storage.
    /// </summary>
    Task EraseAsync(ProjectId projectId, CancellationToken cancellationToken = default);
}
