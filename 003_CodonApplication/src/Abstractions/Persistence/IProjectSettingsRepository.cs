using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface IProjectSettingsRepository
{
    /// <summary>
    /// A project that never stored overrides has no record here. Callers fall back to the instance
    /// defaults.
    /// </summary>
    Task<ProjectSettings> GetAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    /// <summary>The stored overrides for the given projects, any order. Projects without stored
    /// settings simply have no entry — the caller falls back to the instance defaults.</summary>
    Task<IReadOnlyList<ProjectSettings>> ListByProjectIdsAsync(IReadOnlyCollection<ProjectId> projectIds, CancellationToken cancellationToken = default);

    /// <summary>Every stored settings record with autopilot enabled. Only stored records are
    /// considered — an unstored project defaults to disabled, so autopilot is always an explicit
    /// per-project opt-in.</summary>
    Task<IReadOnlyList<ProjectSettings>> ListAutopilotEnabledAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Storing a record with autopilot on is what puts the project into ListAutopilotEnabledAsync.
    /// </summary>
    void Add(ProjectSettings settings);
}
