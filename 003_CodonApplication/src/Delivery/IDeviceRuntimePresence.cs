using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>Which of a project's runtime devices the hub is reaching right now — the runtime
/// workspace's reachability as the owning phone reports it, rolled up per device.</summary>
public interface IDeviceRuntimePresence
{
    /// <summary>The calling device's own <see cref="DeviceRuntimePresence"/> — the ledger view the
    /// operator-managed surfaces (engine curtain, settings) render self as. Never refreshes staleness:
    /// the device's own re-admits write the traffic that keeps it 'Recent', and Managed/Self mint
    /// fresh either way.</summary>
    Task<DeviceRuntimePresence> GetAsync(DeviceTokenId tokenId, CancellationToken cancellationToken = default);
}
