/*
 * Loads document pages by id or by slug within a project, lists a project's pages, and stages
 * additions and removals through synchronous calls.
 */
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Abstractions.Persistence;

public interface IDocPageRepository
{
    Task<DocPage> GetAsync(DocPageId id, CancellationToken cancellationToken = default);
    Task<DocPage> FindBySlugAsync(ProjectId projectId, string slug, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<DocPage>> ListByProjectAsync(ProjectId projectId, CancellationToken cancellationToken = default);
    void Add(DocPage docPage);
    void Remove(DocPage docPage);
}
