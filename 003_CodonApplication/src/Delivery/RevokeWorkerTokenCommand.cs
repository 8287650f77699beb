/*
 * Revokes a worker token after an admin check. If a worker node is bound to that token, the node
 * is taken out of draining and evicted with its work cancelled. All changes are saved in one unit
 * of work before listeners are told the worker set changed.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record RevokeWorkerTokenCommand(WorkerTokenId TokenId) : ICommand<Unit>;

public sealed class RevokeWorkerTokenCommandHandler(
    IWorkerTokenRepository tokens,
    IWorkerNodeRepository workers,
    IPlatformAdminPolicy admin,
    IWorkerEviction eviction,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<RevokeWorkerTokenCommand, Unit>
{
    public async Task<Unit> HandleAsync(RevokeWorkerTokenCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("manage workers", cancellationToken);

        // If the token is not found, a NotFoundException is thrown before anything is changed,
        // saved or published.
        var token = await tokens.GetAsync(command.TokenId, cancellationToken)
            ?? throw new NotFoundException($"Worker token '{command.TokenId.Value}' was not found.");
        token.Revoke();

        var node = await workers.GetByTokenAsync(token.Id, cancellationToken);
        if (node is not null)
        {
            if (node.Draining) node.Undrain();
            await eviction.EvictAsync(node.Id, WorkDisposition.Cancel, cancellationToken);
        }

        // Saving comes before the notification, so listeners read the revoked state.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishWorkersChangedAsync(cancellationToken);
        return Unit.Value;
    }
}
