using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Publishes computed storage status snapshots.
/// </summary>
public interface IStorageStatusPublisher
{
    /// <summary>Publish a refreshed snapshot.</summary>
    Task PublishAsync(StorageStatusView view, CancellationToken cancellationToken);
}
