/*
 * Loads the run, checks project access, and requires the run's stage to be AwaitingHuman before
 * calling ResumeFromFlag. Any other stage throws DomainException, so nothing is saved and no event
 * is published. On success the change is saved, then jobChanged and the project overview change
 * are published.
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
/// Retries a development run whose milestone needs attention by resuming it from the
/// flag that stopped it.
/// </summary>
public sealed class RetryMilestoneCommandHandler(
    IDevelopmentRunRepository runs,
    IProjectAccessPolicy access,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<RetryMilestoneCommand, Unit>
{
    public async Task<Unit> HandleAsync(RetryMilestoneCommand command, CancellationToken cancellationToken)
    {
        var run = await runs.GetAsync(command.RunId, cancellationToken)
            ?? throw new NotFoundException($"Development run '{command.RunId.Value}' was not found.");
        await access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);
        if (run.Stage != RunStage.AwaitingHuman)
        {
            throw new DomainException("Only a milestone that needs attention can be retried.");
        }

        run.ResumeFromFlag();
        // Publishing follows SaveChangesAsync, so no event is sent if saving throws.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        await notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        return Unit.Value;
    }
}
