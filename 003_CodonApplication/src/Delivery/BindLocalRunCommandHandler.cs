/*
 * Binds the active run of a milestone to a local checkout path. It looks the run up, then checks
 * three things in order: the run belongs to the command's project, the caller still has access to
 * that project, and the caller is the user who started the run. Only after all three pass does it
 * record the path on the run and save. It then publishes a job change and a project overview
 * change, and returns the run's id.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Binds a milestone's active run to the developer's local Codon session.
/// </summary>
public sealed class BindLocalRunCommandHandler : ICommandHandler<BindLocalRunCommand, Guid>
{
    private readonly IDevelopmentRunRepository _runs;
    private readonly IProjectAccessChecker _access;
    private readonly IRealtimeNotifier _notifier;
    private readonly IUnitOfWork _unitOfWork;

    public BindLocalRunCommandHandler(
        IDevelopmentRunRepository runs,
        IProjectAccessChecker access,
        IRealtimeNotifier notifier,
        IUnitOfWork unitOfWork)
    {
        _runs = runs;
        _access = access;
        _notifier = notifier;
        _unitOfWork = unitOfWork;
    }

    public async Task<Guid> HandleAsync(BindLocalRunCommand command, CancellationToken cancellationToken)
    {
        var run = await _runs.GetActiveByMilestoneAsync(command.MilestoneId, cancellationToken)
            ?? throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' has no active development run.");
        // A run found under another project gets the same not-found message as a milestone with no
        // active run, so the two cases look identical to the caller.
        if (run.ProjectId != command.ProjectId)
        {
            throw new NotFoundException($"Milestone '{command.MilestoneId.Value}' has no active development run.");
        }
        // Access is checked only after the run is known to belong to this project, so the check
        // runs against the project named in the command.
        if (!await _access.CanUserAccessAsync(
                command.UserExternalId, command.ProjectId, cancellationToken))
        {
            throw new AccessDeniedException("You no longer have access to this project.");
        }

        // Only the run's starter may bind it. A teammate must not gain a checkout by
        // binding someone else's milestone run.
        if (!string.Equals(
                run.StartedByExternalId, command.UserExternalId, StringComparison.Ordinal))
        {
            throw new AccessDeniedException(
                "Only the user who started this run can bind it to a local runtime.");
        }

        // Nothing has been changed before this point, so any earlier exception leaves the run
        // untouched.
        run.BindLocalRuntime(command.CheckoutPath);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Publishing follows the save, so subscribers that reload the project see the bound path.
        await _notifier.PublishAsync(run.ProjectId, "jobChanged", cancellationToken);
        await _notifier.PublishProjectOverviewChangedAsync(run.ProjectId, cancellationToken);
        // The run's own Guid is returned, not the milestone's.
        return run.Id.Value;
    }
}
