/*
 * Pauses or resumes a development run through one shared path. Each command handler passes
 * TransitionAsync a delegate that calls the matching method on the run. TransitionAsync does the
 * loading, access check, saving and notification around that call.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed class DevelopmentRunLifecycleHandler(
    IDevelopmentRunRepository runs,
    IProjectAccessPolicy access,
    IRealtimeNotifier notifier,
    AppNotificationComposer composer,
    IUnitOfWork unitOfWork) :
    ICommandHandler<PauseDevelopmentRunCommand, Unit>,
    ICommandHandler<ResumeDevelopmentRunCommand, Unit>
{
    public Task<Unit> HandleAsync(PauseDevelopmentRunCommand command, CancellationToken cancellationToken) =>
        TransitionAsync(command.RunId, run => run.Pause(), cancellationToken);

    public Task<Unit> HandleAsync(ResumeDevelopmentRunCommand command, CancellationToken cancellationToken) =>
        TransitionAsync(command.RunId, run => run.Resume(), cancellationToken);

    /// <summary>
    /// A missing run becomes NotFoundException before any access check, and the transition runs
    /// only after EnsureCanAccessAsync has returned.
    /// </summary>
    private async Task<Unit> TransitionAsync(DevelopmentRunId runId, Action<DevelopmentRun> transition, CancellationToken cancellationToken)
    {
        var run = await runs.GetAsync(runId, cancellationToken)
            ?? throw new NotFoundException($"Development run '{runId.Value}' was not found.");
        await access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);
        transition(run);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        // Whether the run-paused notification is composed depends on the run's status after the
        // transition and save, not on which command arrived.
        if (run.Status == RunStatus.Paused)
        {
            await composer.RunOutcomeAsync(run, "run-paused", cancellationToken: cancellationToken);
        }
        return Unit.Value;
    }
}
