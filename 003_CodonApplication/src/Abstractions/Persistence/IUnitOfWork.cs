/*
 * Exposes one asynchronous save call whose result is an integer.
 */
namespace Codon.Application.Abstractions.Persistence;

public interface IUnitOfWork
{
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
