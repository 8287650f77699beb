/*
 * Returns the review entries of the job the repository gives for a work item, after checking
 * access to the given project.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetWorkItemReviewQueryHandler(
    IJobRepository jobs,
    IJobReviewRepository review,
    IProjectAccessPolicy access) : IQueryHandler<GetWorkItemReviewQuery, IReadOnlyList<ReviewEntryView>>
{
    public async Task<IReadOnlyList<ReviewEntryView>> HandleAsync(GetWorkItemReviewQuery query, CancellationToken cancellationToken)
    {
        await access.EnsureCanAccessAsync(query.ProjectId, cancellationToken);

        // The job lookup is scoped by project id as well as work item id. When no job is found the
        // result is an empty list, the same as for a job without entries.
        var job = await jobs.GetLatestByWorkItemAsync(query.ProjectId, query.WorkItemId, cancellationToken);
        if (job is null)
            return Array.Empty<ReviewEntryView>();

        var entries = await review.ListByJobAsync(job.Id, cancellationToken);
        return new List<ReviewEntryView>(entries.Select(DeliveryViews.ToView));
    }
}
