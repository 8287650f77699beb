/*
 * Builds the admin-only worker list by merging three sources into one WorkerView row each: pairing
 * tokens, each with the node registered under it if any; nodes tied to a device token; and nodes
 * with neither credential, shown as coordination rows. Every row goes through BuildViewAsync,
 * which counts the node's active jobs and, for device rows only, looks up the owner's display
 * name. One timestamp taken at the start is shared by every activity check, and revoked rows are
 * dropped at the end unless the query asks for them.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed class ListWorkersQueryHandler : IQueryHandler<ListWorkersQuery, IReadOnlyList<WorkerView>>
{
    private readonly IWorkerTokenRepository _tokens;
    private readonly IDeviceTokenRepository _deviceTokens;
    private readonly IWorkerNodeRepository _workers;
    private readonly IJobRepository _jobs;
    private readonly IUserDirectory _users;
    private readonly IPlatformAdminPolicy _admin;

    public ListWorkersQueryHandler(
        IWorkerTokenRepository tokens,
        IDeviceTokenRepository deviceTokens,
        IWorkerNodeRepository workers,
        IJobRepository jobs,
        IUserDirectory users,
        IPlatformAdminPolicy admin)
    {
        _tokens = tokens;
        _deviceTokens = deviceTokens;
        _workers = workers;
        _jobs = jobs;
        _users = users;
        _admin = admin;
    }

    public async Task<IReadOnlyList<WorkerView>> HandleAsync(ListWorkersQuery query, CancellationToken cancellationToken)
    {
        // The admin check runs before any repository read, so a refused caller causes no token,
        // node or job queries.
        await _admin.EnsureAdminAsync("list workers", cancellationToken);

        // Read once so every row is judged against the same instant; a pairing token counts as
        // active only while ExpiresAt is strictly later, so one expiring exactly now is inactive.
        var now = DateTimeOffset.UtcNow;
        var tokens = await _tokens.ListAsync(cancellationToken);
        var nodes = await _workers.ListAsync(cancellationToken);
        // Keys pairing-token nodes by token id for the join below; ToDictionary throws if two
        // nodes carry the same token id. A node whose token id matches no listed token is picked
        // up by none of the three loops and is not shown.
        var byToken = nodes.Where(node => node.TokenId.HasValue).ToDictionary(node => node.TokenId!.Value);

        var result = new List<WorkerView>();

        foreach (var token in tokens)
        {
            WorkerNode? node = null;
            if (byToken.TryGetValue(token.Id, out var matched))
            {
                node = matched;
                byToken.Remove(token.Id);
            }

            // Every pairing token is listed, matched or not; an unmatched one shows Connection "Never"
            // with zero capacity and zero claims.
            result.Add(await BuildViewAsync(
                tokenId: token.Id.Value,
                kind: "pairing-code",
                label: token.Label,
                createdAt: token.CreatedAt,
                expiresAt: token.ExpiresAt,
                lastUsedAt: token.LastUsedAt,
                revoked: token.RevokedAt is not null,
                active: token.RevokedAt is null && token.ExpiresAt > now,
                node: node,
                now: now,
                cancellationToken: cancellationToken));
        }

        // Device rows take their label from the node name and have no expiry; a node whose device
        // token lookup returns nothing is skipped rather than listed.
        foreach (var node in nodes.Where(node => !node.TokenId.HasValue))
        {
            if (node.DeviceTokenId is not { } deviceTokenId
                || await _deviceTokens.GetAsync(deviceTokenId, cancellationToken) is not { } token)
            {
                continue;
            }

            result.Add(await BuildViewAsync(
                tokenId: token.Id.Value,
                kind: "device",
                label: node.Name,
                createdAt: token.CreatedAt,
                expiresAt: null,
                lastUsedAt: token.LastUsedAt,
                revoked: token.RevokedAt is not null,
                active: token.RevokedAt is null,
                node: node,
                now: now,
                cancellationToken: cancellationToken,
                ownerExternalId: token.CreatedByExternalId));
        }

        // Coordination rows carry no credential of their own, so they are listed from the node itself.
        foreach (var node in nodes.Where(node => !node.TokenId.HasValue))
        {
            // Nodes with a device token id were handled by the previous loop, including ones whose
            // token was not found, so they are never listed as coordination rows.
            if (node.DeviceTokenId.HasValue)
            {
                continue;
            }

            // The node id fills TokenId because these rows have no credential, and revoked false
            // means they always pass the final filter.
            result.Add(await BuildViewAsync(
                tokenId: node.Id.Value,
                kind: "coordination",
                label: node.Name,
                createdAt: node.CreatedAt,
                expiresAt: null,
                lastUsedAt: null,
                revoked: false,
                active: true,
                node: node,
                now: now,
                cancellationToken: cancellationToken));
        }

        // Revoked rows are left out unless the query asks for them.
        return query.IncludeRevoked ? result : [.. result.Where(view => !view.Revoked)];
    }

    /// <summary>
    /// A null node yields Connection "Never", zero capacity and Running, and empty labels and
    /// storage. Running is the count of the node's active jobs, and OwnerName is looked up only
    /// when an owner id is passed.
    /// </summary>
    private async Task<WorkerView> BuildViewAsync(
        Guid tokenId, string kind, string? label, DateTimeOffset createdAt, DateTimeOffset? expiresAt,
        DateTimeOffset? lastUsedAt, bool revoked, bool active, WorkerNode? node, DateTimeOffset now,
        CancellationToken cancellationToken, string? ownerExternalId = null)
    {
        // Running costs one job query for each row that has a node.
        var claimed = node is null ? 0 : (await _jobs.ListActiveByWorkerAsync(node.Id, cancellationToken)).Count;

        // Backends are lowercased and sorted ordinally for a stable order; unlike Storage, which
        // becomes an empty list, Backends stays null when the node reports no capabilities.
        return new WorkerView(
            TokenId: tokenId,
            Kind: kind,
            Label: label,
            CreatedAt: createdAt,
            ExpiresAt: expiresAt,
            LastUsedAt: lastUsedAt,
            Revoked: revoked,
            Active: active,
            NodeId: node?.Id.Value,
            Connection: node?.Status.ToString() ?? "Never",
            WorkerName: node?.Name,
            Labels: node?.Labels ?? [],
            Capacity: node?.Capacity ?? 0,
            Running: claimed,
            Draining: node?.Draining ?? false,
            LastHeartbeatAt: node?.LastHeartbeatAt,
            Platform: node?.Capabilities?.Platform,
            Backends: node?.Capabilities is null
                ? null
                : node.Capabilities.Backends.Select(backend => backend.ToString().ToLowerInvariant())
                    .OrderBy(backend => backend, StringComparer.Ordinal).ToList(),
            ContainerFeatures: node?.Capabilities?.ContainerFeatures,
            OwnerName: ownerExternalId is null ? null : await OwnerNameAsync(ownerExternalId, cancellationToken),
            DockerFreeBytes: node?.DockerFreeBytes,
            DockerTotalBytes: node?.DockerTotalBytes,
            WorkspaceFreeBytes: node?.WorkspaceFreeBytes,
            WorkspaceTotalBytes: node?.WorkspaceTotalBytes,
            Storage: node?.Storage is null
                ? []
                : node.Storage.Select(category => new WorkerStorageCategoryView(category.Name, category.Bytes)).ToList());
    }

    /// <summary>
    /// Resolves the owner identity stamped onto a device credential to a display name. A failed
    /// lookup falls back to the identity itself rather than failing the whole list over one row.
    /// </summary>
    private async Task<string> OwnerNameAsync(string externalId, CancellationToken cancellationToken)
    {
        // The filter lets OperationCanceledException through, so a cancelled request aborts the
        // whole list instead of returning the raw id for this row.
        try
        {
            return (await _users.GetAsync(externalId, cancellationToken)).Name;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return externalId;
        }
    }
}
