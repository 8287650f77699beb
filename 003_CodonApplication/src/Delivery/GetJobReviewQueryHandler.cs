/*
 * Returns the review entries recorded for one job, mapped to views through DeliveryViews.ToView
 * after checking access to the job's project.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetJobReviewQueryHandler(
    IJobRepository jobs,
    IJobReviewRepository review,
    IProjectAccessPolicy access) : IQueryHandler<GetJobReviewQuery, IReadOnlyList<ReviewEntryView>>
{
    public async Task<IReadOnlyList<ReviewEntryView>> HandleAsync(GetJobReviewQuery query, CancellationToken cancellationToken)
    {
        var job = await jobs.GetAsync(query.JobId, cancellationToken);
        // An unknown job returns an empty list before any access check, because the project for
        // the check is read from the job.
        if (job is null)
            return Array.Empty<ReviewEntryView>();

        await access.EnsureCanAccessAsync(job.ProjectId, cancellationToken);

        var entries = await review.ListByJobAsync(query.JobId, cancellationToken);
        return new List<ReviewEntryView>(entries.Select(DeliveryViews.ToView));
    }
}
