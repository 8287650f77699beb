using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>
/// Access to the host's usage report and delegated reclaim.
/// </summary>
public interface IHostUsageClient
{
    /// <summary>The host's current usage report.</summary>
    Task<HostUsageView> GetUsageAsync(CancellationToken cancellationToken);

    /// <summary>Requests a reclaim over the given scopes on behalf of an actor.</summary>
    Task<HostReclaimDelivery> ReclaimAsync(IReadOnlyList<string> scopes, string actor, CancellationToken cancellationToken);
}
