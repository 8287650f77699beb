/*
 * Answers two read queries on doc pages: one for a page's current content and one for its edit
 * history. Both handlers run the project access check, load the page by id, confirm it belongs to
 * the queried project, then map domain data to contract views. A missing or foreign page gives
 * null from the page query but a NotFoundException from the history query.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;

namespace Codon.Application.Docs;

public sealed class GetDocPageQueryHandler(
    IDocPageRepository pages,
    IProjectAccessPolicy access)
    : IQueryHandler<GetDocPageQuery, DocPageView?>
{
    private readonly IDocPageRepository pages = pages;
    private readonly IProjectAccessPolicy access = access;

    public async Task<DocPageView?> HandleAsync(
        GetDocPageQuery query,
        CancellationToken cancellationToken)
    {
        // The access check runs before the load, so its outcome does not depend on whether the
        // page id exists.
        await this.access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var page = await this.pages.GetAsync(query.DocPageId, cancellationToken);
        // A page from another project is treated exactly like a missing one, so a project id
        // cannot reach pages outside that project.
        if (page is null || page.ProjectId != query.ProjectId)
        {
            return null;
        }

        return new DocPageView(
            page.Id.Value,
            page.Title,
            page.Slug,
            page.Body,
            page.CreatedAt,
            page.UpdatedAt,
            page.Version,
            DocPageEditorContracts.ToView(page.EditedBy));
    }
}

public sealed class ListDocPageHistoryQueryHandler(
    IDocPageRepository pages,
    IProjectAccessPolicy access)
    : IQueryHandler<ListDocPageHistoryQuery, IReadOnlyList<DocPageHistoryEntryView>>
{
    private readonly IDocPageRepository pages = pages;
    private readonly IProjectAccessPolicy access = access;

    public async Task<IReadOnlyList<DocPageHistoryEntryView>> HandleAsync(
        ListDocPageHistoryQuery query,
        CancellationToken cancellationToken)
    {
        await this.access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var page = await this.pages.GetAsync(query.DocPageId, cancellationToken)
            ?? throw new NotFoundException($"Doc page '{query.DocPageId.Value}' was not found.");

        // Uses the same message as the missing case, so a foreign page cannot be told apart from
        // an absent one.
        if (page.ProjectId != query.ProjectId)
        {
            throw new NotFoundException($"Doc page '{query.DocPageId.Value}' was not found.");
        }

        // Copies History in its stored order into a new list; an empty history gives an empty
        // list.
        return page.History.Select(entry => new DocPageHistoryEntryView(
            entry.Id.Value,
            entry.Version,
            entry.Title,
            entry.Body,
            DocPageEditorContracts.ToView(entry.Editor),
            entry.EditedAt)).ToList();
    }
}
