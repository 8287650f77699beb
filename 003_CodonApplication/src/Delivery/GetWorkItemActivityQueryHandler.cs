/*
 * Returns the event views of the job the repository gives for a work item in a project, after
 * checking access to that project.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetWorkItemActivityQueryHandler(
    IJobRepository jobs,
    IJobEventLog events,
    IProjectAccessPolicy access) : IQueryHandler<GetWorkItemActivityQuery, IReadOnlyList<JobEventView>>
{
    public async Task<IReadOnlyList<JobEventView>> HandleAsync(GetWorkItemActivityQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        var job = await jobs.GetLatestByWorkItemAsync(query.ProjectId, query.WorkItemId, cancellationToken);
        if (job is null)
            return Array.Empty<JobEventView>();

        var items = await events.ListSinceAsync(job.Id, 0, 0, cancellationToken);
        // A positive Limit keeps only the last Limit events in the order listed, so 120 events
        // with Limit 50 return the final 50. A zero or negative Limit returns all of them.
        var window = query.Limit > 0 ? items.TakeLast(query.Limit) : items;
        return new List<JobEventView>(window.Select(DeliveryViews.ToView));
    }
}
