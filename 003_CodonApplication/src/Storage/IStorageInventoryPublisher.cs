using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Publishes inventory changes per storage target.
/// </summary>
public interface IStorageInventoryPublisher
{
    /// <summary>Publish the inventory after a target changed.</summary>
    Task PublishTargetChangedAsync(StorageTargetView target, CancellationToken cancellationToken);
}
