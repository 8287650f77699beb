using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface IJobReviewRepository
{
    void Add(JobReviewEntry entry);
    /// <summary>
    /// Every review entry of the job, across all rounds. CountFlagsAsync narrows this to one round
    /// and to Critical or High findings.
    /// </summary>
    Task<IReadOnlyList<JobReviewEntry>> ListByJobAsync(JobId jobId, CancellationToken cancellationToken = default);

    /// <summary>How many <see cref="JobReviewSeverity.Critical"/> or
    /// <see cref="JobReviewSeverity.High"/> findings the round recorded. The job's verdict already
    /// rolls these up, but a CLI agent's heartbeats name it without the lines — reading the
    /// roll-up from the verdict text is what a gate closing out a flagged review keyed on.</summary>
    Task<int> CountFlagsAsync(JobId jobId, int round, CancellationToken cancellationToken = default);
}
