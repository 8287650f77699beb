/*
 * Looks up worker nodes by their own id, by a worker token id or by a device token id, lists all
 * nodes, and stages additions and removals.
 */
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface IWorkerNodeRepository
{
    Task<WorkerNode> GetAsync(WorkerNodeId id, CancellationToken cancellationToken = default);
    Task<WorkerNode> GetByTokenAsync(WorkerTokenId tokenId, CancellationToken cancellationToken = default);
    Task<WorkerNode> GetByDeviceTokenAsync(DeviceTokenId deviceTokenId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkerNode>> ListAsync(CancellationToken cancellationToken = default);
    void Add(WorkerNode node);
    void Remove(WorkerNode node);
}
