using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;
using Codon.Domain.Common;

namespace Codon.Application.Docs;

/// <summary>
/// Lists every documentation page in a project, ordered by slug: one flat set,
/// no folder structure — a slug that reads like a path, such as
/// <c>guides/getting-started</c>, is just text the wiki groups by for display.
///
/// A project the caller cannot access is "not found", the same as a project id
/// that never existed; a doc page never appears in a project it does not belong
/// to.
/// </summary>
public sealed record ListDocPagesQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<DocPageListItem>>;

/// <summary>
/// Read-only. The list item carries no body or history, so listing never materialises revisions
/// into the response.
/// </summary>
public sealed class ListDocPagesQueryHandler : IQueryHandler<ListDocPagesQuery, IReadOnlyList<DocPageListItem>>
{
    private readonly IDocPageRepository _pages;
    private readonly IProjectAccessPolicy _access;

    public ListDocPagesQueryHandler(IDocPageRepository pages, IProjectAccessPolicy access)
    {
        _pages = pages;
        _access = access;
    }

    public async Task<IReadOnlyList<DocPageListItem>> HandleAsync(ListDocPagesQuery query, CancellationToken cancellationToken)
    {
        // Access is checked before listing. An inaccessible project therefore fails instead of
        // returning an empty list.
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var existing = await _pages.ListByProjectAsync(query.ProjectId, cancellationToken);
        // Ordinal comparison is culture-independent and orders by character code. For example,
        // "guides-old" sorts before "guides/intro" because '-' comes before '/'.
        return existing
            .OrderBy(docPage => docPage.Slug, StringComparer.Ordinal)
            .Select(docPage => new DocPageListItem(
                docPage.Id.Value,
                docPage.Title,
                docPage.Slug,
                docPage.UpdatedAt,
                DocPageEditorContracts.ToView(docPage.EditedBy)))
            .ToList();
    }
}
