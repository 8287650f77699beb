/*
 * Lists a project's epics by checking access, loading every work item of the project and keeping
 * those of type Epic, each returned as its raw id and title.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record ListEpicsQuery(ProjectId ProjectId) : IQuery<IReadOnlyList<EpicView>>;

public sealed class ListEpicsQueryHandler : IQueryHandler<ListEpicsQuery, IReadOnlyList<EpicView>>
{
    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;

    public ListEpicsQueryHandler(IWorkItemRepository workItems, IProjectAccessPolicy access)
    {
        _workItems = workItems;
        _access = access;
    }

    public async Task<IReadOnlyList<EpicView>> HandleAsync(ListEpicsQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var items = await _workItems.ListByProjectAsync(query.ProjectId, cancellationToken);
        // Epics are picked out in memory after the whole project is loaded, so they keep whatever
        // order the repository returned.
        var epics = items.Where(item => item.Type == WorkItemType.Epic);

        // A project with no epics yields an empty list rather than null.
        return [.. epics.Select(epic => new EpicView(epic.Id.Value, epic.Title))];
    }
}
