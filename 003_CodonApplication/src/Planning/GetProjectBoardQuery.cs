/*
 * Builds a project board by checking access, loading every work item of the project and sorting
 * them into six fixed lanes by status. Within each lane, items are ordered by position and turned
 * into flat cards. An item whose status matches none of the six lanes does not appear on the
 * board.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Planning;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record GetProjectBoardQuery(ProjectId ProjectId) : IQuery<ProjectBoardView>;

public sealed class GetProjectBoardQueryHandler : IQueryHandler<GetProjectBoardQuery, ProjectBoardView>
{
    /// <summary>
    /// The array order is the column order of the board. Each status name becomes the lane key and
    /// the second value its display title, so InProgress is shown as "In progress".
    /// </summary>
    private static readonly (WorkItemStatus Status, string Title)[] Lanes =
    [
        (WorkItemStatus.Draft, "Draft"),
        (WorkItemStatus.Open, "Open"),
        (WorkItemStatus.InProgress, "In progress"),
        (WorkItemStatus.Done, "Done"),
        (WorkItemStatus.Findings, "Findings"),
        (WorkItemStatus.Deferred, "Deferred"),
    ];

    private readonly IWorkItemRepository _workItems;
    private readonly IProjectAccessPolicy _access;

    public GetProjectBoardQueryHandler(IWorkItemRepository workItems, IProjectAccessPolicy access)
    {
        _workItems = workItems;
        _access = access;
    }

    public async Task<ProjectBoardView> HandleAsync(GetProjectBoardQuery query, CancellationToken cancellationToken)
    {
        await _access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var items = await _workItems.ListByProjectAsync(query.ProjectId, cancellationToken);

        // Each lane filters the full item list again, so the items are scanned once per lane. A
        // lane with no matching items is still returned, with an empty card list.
        var lanes = Lanes.Select(lane => new BoardLaneView(
            lane.Status.ToString(),
            lane.Title,
            [
                .. items.Where(item => item.Status == lane.Status)
                    .OrderBy(item => item.Position)
                    .Select(ToCard),
            ]
        )).ToList();

        return new ProjectBoardView(lanes);
    }

    /// <summary>
    /// Enums become their names, labels become name and color pairs, and blocker, milestone and
    /// parent ids are unwrapped to raw values, with milestone and parent left null when absent; the
    /// version is copied as is.
    /// </summary>
    private static WorkItemCard ToCard(WorkItem item) =>
        new(
            item.Id.Value,
            item.Title,
            item.Description,
            item.Type.ToString(),
            item.Priority.ToString(),
            item.Status.ToString(),
            item.Estimate,
            item.DueDate,
            item.Position,
            [.. item.Labels.Select(label => new LabelView(label.Name, label.Color))],
            [.. item.BlockedBy.Select(id => id.Value)],
            item.MilestoneId?.Value,
            item.ParentId?.Value,
            item.Version
        );
}
