using System.Linq;
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Delivery;
using Codon.Contracts.Delivery;
using Codon.Contracts.Storage;
using Codon.Domain.Common;
using Codon.Domain.Delivery;
using Codon.Domain.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Reclaims disk on a worker or on the control-plane host itself, on
/// operator demand. The host's reclaim runs through the trusted cleanup
/// helper, so its scope list is the host sweeps: build cache, dangling
/// images, codon images, container logs, stopped containers. No worker
/// channel is involved for the host.
/// </summary>
public sealed class ReclaimStorageCommandHandler(
    IWorkerNodeRepository workers,
    IStorageReclaimRepository reclaims,
    IWorkerReclaimChannel channel,
    IHostUsageClient host,
    IStorageInventory inventory,
    StorageReclaimGate gate,
    IPlatformAdminPolicy admin,
    ICurrentUser currentUser,
    IUnitOfWork unitOfWork)
    : ICommandHandler<ReclaimStorageCommand, StorageReclaimView>
{
    public async Task<StorageReclaimView> HandleAsync(ReclaimStorageCommand command, CancellationToken cancellationToken)
    {
        // The admin check runs before anything else, so a non-admin is refused before the target
        // or the scopes are examined.
        await admin.EnsureAdminAsync("reclaim storage", cancellationToken);

        var target = ReclaimStorageTarget.Parse(command.Target.Kind, command.Target.WorkerNodeId)
            ?? throw new DomainException("Unknown storage reclaim target.");

        // Scopes are vetted before the worker lookup and before the gate is taken, so a bad
        // request never holds the gate or adds an audit row.
        var scopes = ValidateScopes(target.Kind, command.Scopes);

        WorkerNode? worker = null;
        if (target.Kind == "worker")
        {
            var workerId = new WorkerNodeId(Guid.Parse(target.WorkerNodeId!));
            worker = await workers.GetAsync(workerId, cancellationToken)
                ?? throw new NotFoundException($"Worker '{workerId}' was not found.");
            // A worker with a device token is refused here, before the gate is taken and before
            // any attempt is recorded.
            if (worker.DeviceTokenId is not null)
                throw new DomainException(
                    $"worker '{worker.Name}' is a local runtime and cannot be asked to reclaim storage.");
        }

        // This string is the gate key and the inventory key: the worker id in "D" form (lowercase
        // hex with hyphens), or "control-plane" for the host.
        var targetId = worker?.Id.Value.ToString("D") ?? "control-plane";
        var displayName = worker?.Name ?? "control plane";

        if (!gate.TryBegin(targetId))
            throw new DomainException($"A reclaim is already running on {displayName}.");

        var reclaim = StorageReclaim.Start(
            Guid.NewGuid(),
            KindOf(target.Kind),
            displayName,
            worker?.Id.Value,
            currentUser.ExternalId,
            scopes);

        try
        {
            try
            {
                // The pending attempt is saved before any reclaim work starts, so the audit list
                // shows it while it runs.
                reclaims.Add(reclaim);
                await unitOfWork.SaveChangesAsync(cancellationToken);

                await inventory.NotifyReclaimStartedAsync(targetId, cancellationToken);

                if (worker is null)
                {
                    // The control plane host itself: the trusted cleanup
                    // helper's sweeps, no worker channel involved.
                    var delivery = await host.ReclaimAsync(scopes, currentUser.ExternalId, cancellationToken);
                    // The host reply carries no per-scope states, so both flags passed here are
                    // false. Result is read as present whenever Applied is true.
                    if (delivery.Applied)
                        reclaim.MarkCompleted(false, false, delivery.Result!.TotalReclaimedBytes,
                            "the host cleanup helper applied the reclaim");
                    else
                        reclaim.MarkFailed(delivery.Error ?? "the host cleanup helper refused the reclaim");
                }
                else
                {
                    // A delivered request with no reply, or one the caller cancelled, is recorded
                    // as timed out. An undelivered one is recorded as not connected.
                    var delivery = await channel.ReclaimAsync(worker.Id, reclaim.Id, scopes, cancellationToken);
                    // All() is true on an empty list, hence the Count > 0 guards. A reply with no
                    // scopes sets neither flag.
                    if (delivery is { Delivered: true, Reply: { } reply })
                        reclaim.MarkCompleted(
                            reply.Scopes.Count > 0 && reply.Scopes.All(scope => scope.State == WorkerReclaimScopeState.Succeeded),
                            reply.Scopes.Count > 0 && reply.Scopes.All(scope => scope.State == WorkerReclaimScopeState.Skipped),
                            reply.BytesReclaimed,
                            reply.Message);
                    else if (delivery.Delivered || cancellationToken.IsCancellationRequested)
                        reclaim.MarkTimedOut("the worker did not answer in time");
                    else
                        reclaim.MarkNotConnected("the worker is not connected");
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is recorded as timed out and not rethrown, so the caller still gets
                // a view. It is saved with CancellationToken.None because the request token is
                // already cancelled.
                reclaim.MarkTimedOut("the reclaim timed out");
                await unitOfWork.SaveChangesAsync(CancellationToken.None);
            }
            catch (Exception ex)
            {
                // Any other failure is recorded and then rethrown. The save uses
                // CancellationToken.None so the failed outcome is still written.
                reclaim.MarkFailed(ex.Message);
                await unitOfWork.SaveChangesAsync(CancellationToken.None);
                throw;
            }
        }
        finally
        {
            // The gate is released on every path out of the try, including rethrown failures, so a
            // target is never left blocked.
            gate.End(targetId);
        }

        // This save uses CancellationToken.None so a cancelled request still stores its final
        // outcome.
        await unitOfWork.SaveChangesAsync(CancellationToken.None);
        // The usage behind this target is now stale: refresh it so the
        // next read does not trust the pre-reclaim numbers.
        await inventory.NotifyReclaimCompletedAsync(targetId, CancellationToken.None);
        return StorageReclaimViews.ToView(reclaim);
    }

    private static StorageTargetKind KindOf(string kind) =>
        kind == "control-plane" ? StorageTargetKind.ControlPlane : StorageTargetKind.Worker;

    /// <summary>
    /// Dedupes and vets the scopes a caller asked for: unknown scopes are
    /// refused loudly (an honest failure over a silently-empty reclaim), and
    /// an empty request is refused. A control-plane target accepts only the
    /// host helper's own sweeps.
    /// </summary>
    private static List<string> ValidateScopes(string kind, IReadOnlyList<string> scopes)
    {
        // Comparison is ordinal, so scopes differing only in case are checked separately. For
        // example, ["buildCache","BuildCache","BuildCache"] on the host reports only "BuildCache".
        var unknown = scopes
            .Where(scope => kind == "control-plane"
                ? !IsControlPlaneScope(scope)
                : !ReclaimScopes.IsKnown(scope))
            .Distinct(StringComparer.Ordinal)
            .ToList();
        if (unknown.Count > 0)
            throw new DomainException(
                $"Unknown reclaim scope{(unknown.Count > 1 ? "s" : string.Empty)} for this target: {string.Join(", ", unknown)}.");

        var vetted = scopes.Distinct(StringComparer.Ordinal).ToList();
        // This is reached only when the request is empty, since any named scope that is unknown
        // has already thrown.
        if (vetted.Count == 0)
            throw new DomainException("Name at least one reclaim scope.");
        return vetted;
    }

    /// <summary>
    /// This fixed list is what a control-plane target accepts. It is separate from ReclaimScopes,
    /// which governs worker targets.
    /// </summary>
    private static bool IsControlPlaneScope(string scope) =>
        scope is "buildCache" or "danglingImages" or "codonImages"
            or "containerLogs" or "stoppedContainers";
}

/// <summary>
/// Lists recent storage reclaims: a read view with no side effects.
/// </summary>
public sealed record ListStorageReclaimsQuery(int Limit) : IQuery<IReadOnlyList<StorageReclaimView>>;

public sealed class ListStorageReclaimsQueryHandler(
    IStorageReclaimRepository reclaims,
    IPlatformAdminPolicy admin)
    : IQueryHandler<ListStorageReclaimsQuery, IReadOnlyList<StorageReclaimView>>
{
    public async Task<IReadOnlyList<StorageReclaimView>> HandleAsync(ListStorageReclaimsQuery query, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("view the storage reclaim audit", cancellationToken);
        // Out-of-range limits are clamped rather than refused: 0 or -5 becomes 1, and 500 becomes
        // 100.
        var limit = Math.Clamp(query.Limit, 1, 100);
        var rows = await reclaims.ListAsync(limit, cancellationToken);
        return [.. rows.Select(StorageReclaimViews.ToView)];
    }
}

/// <summary>
/// Shared mapping from the reclaim aggregate to its contract view: used by
/// both the reclaim command's reply and the audit list query.
/// </summary>
public static class StorageReclaimViews
{
    public static StorageReclaimView ToView(StorageReclaim reclaim) =>
        new(
            reclaim.Id,
            KindOf(reclaim.TargetKind),
            reclaim.TargetName,
            reclaim.ActorExternalId,
            reclaim.Scopes,
            OutcomeOf(reclaim.Outcome),
            reclaim.BytesReclaimed,
            reclaim.Detail,
            reclaim.RequestedAtUtc,
            reclaim.CompletedAtUtc);

    /// <summary>
    /// Any value not listed above, NotConnected or otherwise, is shown as "not-connected".
    /// </summary>
    public static string OutcomeOf(StorageReclaimOutcome outcome) => outcome switch
    {
        StorageReclaimOutcome.Pending => "pending",
        StorageReclaimOutcome.Succeeded => "succeeded",
        StorageReclaimOutcome.Refused => "refused",
        StorageReclaimOutcome.Failed => "failed",
        StorageReclaimOutcome.TimedOut => "timed-out",
        _ => "not-connected",
    };

    /// <summary>
    /// Every kind other than ControlPlane is shown as "worker".
    /// </summary>
    public static string KindOf(StorageTargetKind kind) =>
        kind == StorageTargetKind.ControlPlane ? "control-plane" : "worker";
}
