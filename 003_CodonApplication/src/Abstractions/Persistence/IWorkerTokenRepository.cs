/*
 * Finds worker tokens by id or by stored hash, lists every token, and adds new ones; this
 * interface offers no removal.
 */
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface IWorkerTokenRepository
{
    Task<WorkerToken> GetAsync(WorkerTokenId id, CancellationToken cancellationToken = default);
    Task<WorkerToken> GetByHashAsync(string tokenHash, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<WorkerToken>> ListAsync(CancellationToken cancellationToken = default);
    void Add(WorkerToken token);
}
