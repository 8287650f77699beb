/*
 * Loads the run and checks project access, then reads the run's jobs so that no second
 * milestone-merge job is added before BeginMerge is called. Any new job and the run's change are
 * saved together by one SaveChangesAsync. Only after that are jobChanged and the project overview
 * change published.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Releases a reviewed run for merging: adds the run's merge job if it does not have
/// one yet and takes the run's stage to <c>merging</c>.
/// </summary>
public sealed class MergeMilestoneCommandHandler(
    IDevelopmentRunRepository runs,
    IJobRepository jobs,
    IProjectAccessPolicy access,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<MergeMilestoneCommand, Unit>
{
    public async Task<Unit> HandleAsync(MergeMilestoneCommand command, CancellationToken cancellationToken)
    {
        var run = await runs.GetAsync(command.RunId, cancellationToken)
            ?? throw new NotFoundException($"Development run '{command.RunId.Value}' was not found.");
        await access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);

        var runJobs = await jobs.ListByRunAsync(run.Id, cancellationToken);
        if (!runJobs.Any(job => job.Kind == JobKind.MilestoneMerge))
        {
            // The run's current job count is passed on; a run that already has three jobs passes
            // 3.
            jobs.Add(Job.CreateMilestoneMerge(run.ProjectId, run.Id, runJobs.Count));
        }
        // BeginMerge runs even when the merge job already existed, so a repeated command adds no
        // job but still moves the run's stage.
        run.BeginMerge();
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        return Unit.Value;
    }
}
