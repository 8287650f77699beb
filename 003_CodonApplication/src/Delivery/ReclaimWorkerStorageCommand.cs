/*
 * Records and dispatches an admin request asking a worker node to free storage in the given
 * scopes, and lists earlier requests for a node. The command handler checks admin rights and loads
 * the node. It refuses nodes linked to a device token, then stores a started reclaim row before
 * contacting the worker. The channel's delivery result selects a completed, not-connected or
 * timed-out status, which is saved before a workers-changed notification is published. The list
 * handler clamps the limit and maps rows through the shared view mapper.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record ReclaimWorkerStorageCommand(WorkerNodeId NodeId, IReadOnlyList<string> Scopes) : ICommand<WorkerStorageReclaimView>;

public sealed record ListWorkerStorageReclaimsQuery(WorkerNodeId NodeId, int Limit) : IQuery<IReadOnlyList<WorkerStorageReclaimView>>;

public sealed record WorkerReclaimReply(long BytesReclaimed, IReadOnlyList<WorkerReclaimScopeOutcome> Scopes, string? Message);

public sealed record WorkerReclaimDelivery(bool Delivered, WorkerReclaimReply? Reply);

public sealed class ReclaimWorkerStorageCommandHandler(
    IWorkerNodeRepository workers,
    IWorkerStorageReclaimRepository reclaims,
    IWorkerReclaimChannel channel,
    IPlatformAdminPolicy admin,
    ICurrentUser currentUser,
    IRealtimeNotifier notifier,
    IUnitOfWork unitOfWork) : ICommandHandler<ReclaimWorkerStorageCommand, WorkerStorageReclaimView>
{
    public async Task<WorkerStorageReclaimView> HandleAsync(ReclaimWorkerStorageCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("manage workers", cancellationToken);
        var node = await workers.GetAsync(command.NodeId, cancellationToken)
            ?? throw new NotFoundException($"Worker '{command.NodeId.Value}' was not found.");

        if (node.DeviceTokenId.HasValue)
        {
            throw new Domain.Common.DomainException($"worker '{node.Name}' is a local runtime and cannot be asked to reclaim storage.");
        }

        var reclaim = WorkerStorageReclaim.Start(Guid.NewGuid(), node.Id, currentUser.ExternalId, command.Scopes);
        reclaims.Add(reclaim);
        // Saving before the channel call persists the started request, so a record exists even if
        // delivery throws or hangs.
        await unitOfWork.SaveChangesAsync(cancellationToken);

        try
        {
            var delivery = await channel.ReclaimAsync(node.Id, reclaim.Id, command.Scopes, cancellationToken);
            // Delivered with a reply gives completed. Not delivered while not cancelled gives
            // not-connected. Any other case, such as delivered with a null reply or not delivered
            // after cancellation, is recorded as timed out.
            if (delivery.Delivered && delivery.Reply is not null)
            {
                reclaim.MarkCompleted(delivery.Reply.BytesReclaimed, delivery.Reply.Scopes, delivery.Reply.Message);
            }
            else if (!delivery.Delivered && !cancellationToken.IsCancellationRequested)
            {
                reclaim.MarkNotConnected();
            }
            else
            {
                reclaim.MarkTimedOut();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation during the send is still recorded as a timeout. The save uses
            // CancellationToken.None so the already-cancelled token cannot abort it, and the
            // exception is then rethrown.
            reclaim.MarkTimedOut();
            await unitOfWork.SaveChangesAsync(CancellationToken.None);
            throw;
        }

        // If cancellation arrived after the channel returned, the status is still saved with
        // CancellationToken.None. The next line then throws, which skips the notification.
        await unitOfWork.SaveChangesAsync(cancellationToken.IsCancellationRequested ? CancellationToken.None : cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        await notifier.PublishWorkersChangedAsync(cancellationToken);
        return WorkerStorageReclaimViews.ToView(reclaim);
    }
}

public sealed class ListWorkerStorageReclaimsQueryHandler(
    IWorkerNodeRepository workers,
    IWorkerStorageReclaimRepository reclaims,
    IPlatformAdminPolicy admin) : IQueryHandler<ListWorkerStorageReclaimsQuery, IReadOnlyList<WorkerStorageReclaimView>>
{
    public async Task<IReadOnlyList<WorkerStorageReclaimView>> HandleAsync(ListWorkerStorageReclaimsQuery query, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("manage workers", cancellationToken);
        var node = await workers.GetAsync(query.NodeId, cancellationToken)
            ?? throw new NotFoundException($"Worker '{query.NodeId.Value}' was not found.");
        // A Limit of 0 becomes 1, and 500 becomes 100.
        var limit = Math.Clamp(query.Limit, 1, 100);
        var rows = await reclaims.ListByWorkerAsync(node.Id, limit, cancellationToken);
        return [.. rows.Select(WorkerStorageReclaimViews.ToView)];
    }
}

public static class WorkerStorageReclaimViews
{
    /// <summary>
    /// Status and each outcome state are exposed as their enum member names via ToString.
    /// </summary>
    public static WorkerStorageReclaimView ToView(WorkerStorageReclaim reclaim) => new(
        reclaim.Id,
        reclaim.WorkerNodeId.Value,
        reclaim.RequestedByExternalId,
        reclaim.Scopes,
        reclaim.Status.ToString(),
        reclaim.BytesReclaimed,
        [.. reclaim.Outcomes.Select(outcome => new WorkerReclaimOutcomeView(outcome.Scope, outcome.State.ToString(), outcome.BytesReclaimed, outcome.Detail))],
        reclaim.Message,
        reclaim.RequestedAtUtc,
        reclaim.CompletedAtUtc);
}
