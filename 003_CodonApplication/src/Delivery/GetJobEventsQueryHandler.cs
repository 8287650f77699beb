/*
 * Returns a job's events as views, either as a bounded page or as everything after a sequence
 * number.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

public sealed class GetJobEventsQueryHandler(
    IJobRepository jobs,
    IJobEventLog events,
    IProjectAccessPolicy access) : IQueryHandler<GetJobEventsQuery, IReadOnlyList<JobEventView>>
{
    public async Task<IReadOnlyList<JobEventView>> HandleAsync(GetJobEventsQuery query, CancellationToken cancellationToken)
    {
        var job = await jobs.GetAsync(query.JobId, cancellationToken);
        // An unknown job yields an empty list and skips the access check, which is the same result
        // as a job with no events.
        if (job is null)
            return Array.Empty<JobEventView>();

        await access.EnsureCanAccessAsync(job.ProjectId, cancellationToken);
        // With a limit, the page ends before BeforeSeq, or before long.MaxValue when none is
        // given, and the limit first goes through IJobEventLog.ClampFetchLimit. Without a limit,
        // events after AfterSeq are listed.
        var items = query.Limit is { } rawLimit
            ? await events.ListBeforeAsync(
                query.JobId,
                query.BeforeSeq ?? long.MaxValue,
                IJobEventLog.ClampFetchLimit(rawLimit),
                cancellationToken)
            : await events.ListSinceAsync(query.JobId, query.AfterSeq, 0, cancellationToken);
        return new List<JobEventView>(items.Select(DeliveryViews.ToView));
    }
}
