/*
 * Lets an admin switch a worker node's draining flag on or off. It loads the node, fails with
 * NotFoundException if it is missing, applies Drain or Undrain according to the command, commits,
 * and then tells realtime listeners that the worker list changed.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed class SetWorkerDrainCommandHandler : ICommandHandler<SetWorkerDrainCommand, Unit>
{
    private readonly IWorkerNodeRepository _workers;
    private readonly IPlatformAdminPolicy _admin;
    private readonly IRealtimeNotifier _notifier;
    private readonly IUnitOfWork _unitOfWork;

    public SetWorkerDrainCommandHandler(
        IWorkerNodeRepository workers,
        IPlatformAdminPolicy admin,
        IRealtimeNotifier notifier,
        IUnitOfWork unitOfWork)
    {
        _workers = workers;
        _admin = admin;
        _notifier = notifier;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(SetWorkerDrainCommand command, CancellationToken cancellationToken)
    {
        await _admin.EnsureAdminAsync("manage workers", cancellationToken);

        var node = await _workers.GetAsync(command.NodeId, cancellationToken)
            ?? throw new NotFoundException($"Worker '{command.NodeId.Value}' was not found.");

        // The command's boolean picks the call, so a single command covers both starting and
        // ending a drain.
        if (command.Draining)
        {
            node.Drain();
        }
        else
        {
            node.Undrain();
        }

        // Saving before publishing means listeners that reload the list see the new drain state.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _notifier.PublishWorkersChangedAsync(cancellationToken);
        return Unit.Value;
    }
}
