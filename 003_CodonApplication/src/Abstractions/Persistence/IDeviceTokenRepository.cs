using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Device token persistence.
/// </summary>
public interface IDeviceTokenRepository
{
    /// <summary>Looks up a token by its id. Returns <c>null</c> when no such token exists.</summary>
    Task<DeviceToken?> GetAsync(DeviceTokenId id, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a token by its hash. Returns <c>null</c> when no such token exists.
    /// </summary>
    Task<DeviceToken?> GetByHashAsync(string tokenHash, CancellationToken cancellationToken = default);

    /// <summary>
    /// Lists the tokens created by <paramref name="createdByExternalId"/>.
    /// </summary>
    Task<IReadOnlyList<DeviceToken>> ListByUserAsync(
        string createdByExternalId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Stages a new token for persistence.
    /// </summary>
    void Add(DeviceToken token);
}
