/*
 * Retires a worker node for an admin. It revokes whichever pairing or device credential the node
 * holds, evicts the node with its work cancelled, deletes it, commits, and then announces the
 * change. The owner id is read before anything else because the node is gone by the time device
 * presence is published.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed class RetireWorkerCommandHandler : ICommandHandler<RetireWorkerCommand, Unit>
{
    private readonly IWorkerNodeRepository _workers;
    private readonly IWorkerTokenRepository _tokens;
    private readonly IDeviceTokenRepository _deviceTokens;
    private readonly IWorkerEviction _eviction;
    private readonly IPlatformAdminPolicy _admin;
    private readonly IRealtimeNotifier _notifier;
    private readonly IUnitOfWork _unitOfWork;

    public RetireWorkerCommandHandler(
        IWorkerNodeRepository workers,
        IWorkerTokenRepository tokens,
        IDeviceTokenRepository deviceTokens,
        IWorkerEviction eviction,
        IPlatformAdminPolicy admin,
        IRealtimeNotifier notifier,
        IUnitOfWork unitOfWork)
    {
        _workers = workers;
        _tokens = tokens;
        _deviceTokens = deviceTokens;
        _eviction = eviction;
        _admin = admin;
        _notifier = notifier;
        _unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(RetireWorkerCommand command, CancellationToken cancellationToken)
    {
        await _admin.EnsureAdminAsync("manage workers", cancellationToken);

        var node = await _workers.GetAsync(command.NodeId, cancellationToken)
            ?? throw new NotFoundException($"Worker '{command.NodeId.Value}' was not found.");

        var owner = node.OwnerExternalId;

        // A node with a pairing token id whose token no longer exists is not an error; revocation
        // is simply skipped. The device check below is independent, so a node holding both
        // credentials has both revoked.
        if (node.TokenId is { } tokenId && await _tokens.GetAsync(tokenId, cancellationToken) is { } token)
        {
            token.Revoke();
        }

        if (node.DeviceTokenId is { } deviceTokenId && await _deviceTokens.GetAsync(deviceTokenId, cancellationToken) is { } deviceToken)
        {
            deviceToken.Revoke();
        }

        // Eviction runs with cancel before the node is removed, so work it holds is disposed of
        // while the node still exists.
        await _eviction.EvictAsync(node.Id, WorkDisposition.Cancel, cancellationToken);

        _workers.Remove(node);
        // The revocations and the removal are all committed by this one save.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Notifications go out only after the save, so listeners that reload see the retired
        // state.
        await _notifier.PublishWorkersChangedAsync(cancellationToken);
        if (owner is not null)
        {
            // Only a node with an owner triggers a presence update for that owner.
            await _notifier.PublishDevicePresenceChangedAsync(owner, cancellationToken);
        }

        return Unit.Value;
    }
}
