/*
 * Reads and stages a project's variables, which are addressed by project plus string key rather
 * than by an id of their own.
 */
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface IProjectVariableRepository
{
    Task<IReadOnlyList<ProjectVariable>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);

    Task<ProjectVariable> GetAsync(ProjectId projectId, string key, CancellationToken cancellationToken = default);

    void Add(ProjectVariable variable);

    void Remove(ProjectVariable variable);
}
