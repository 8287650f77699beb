using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Docs;
using Codon.Domain.Common;
using Codon.Domain.Docs;

namespace Codon.Application.Docs;

/// <summary>
/// Lists a documentation page's full edit history, oldest first (the order the
/// entries were appended), so a client can show how it got to where it is and pick an
/// entry to roll back to.
///
/// A page the caller's project does not hold is "not found", the same as an id
/// that never existed.
/// </summary>
public sealed record ListDocPageHistoryQuery(ProjectId ProjectId, DocPageId DocPageId) : IQuery<IReadOnlyList<DocPageHistoryEntryView>>;

public sealed class ListDocPageHistoryQueryHandler : IQueryHandler<ListDocPageHistoryQuery, IReadOnlyList<DocPageHistoryEntryView>>
{
    private readonly IDocPageRepository _pages;
    private readonly IProjectAccessPolicy _access;

    public ListDocPageHistoryQueryHandler(IDocPageRepository pages, IProjectAccessPolicy access)
    {
        _pages = pages;
        _access = access;
    }

    public async Task<IReadOnlyList<DocPageHistoryEntryView>> HandleAsync(ListDocPageHistoryQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var page = await DocPageCommands.LoadAsync(_pages, query.DocPageId, query.ProjectId, cancellationToken);

        return page.History.Select(DocPageContracts.ToHistoryEntryView).ToList();
    }
}
