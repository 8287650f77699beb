using Codon.Domain;

namespace Codon.Contracts.Delivery;

/// <summary>
/// Same shape as the device token, but a separate type so the two can't be swapped.
/// </summary>
public sealed record GeneratedWorkerToken(Guid Id, string Secret, string ServerUrl, string GatewayUrl);
public sealed record GeneratedDeviceToken(Guid Id, string Secret, string ServerUrl, string GatewayUrl);
/// <summary>
/// The connection addresses alone, with no secret.
/// </summary>
public sealed record ConnectConfig(string ServerUrl, string GatewayUrl);
/// <summary>One row of a device-token listing: who we're looking at and what they're doing right now.</summary>
public sealed record DeviceTokenView(
    Guid TokenId,
    string Label,
    DateTimeOffset CreatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset? LastUsedAt,
    bool Revoked,
    bool Active,
    string Presence,
    string? ProjectName,
    string? ActiveJobTitle,
    string? ProjectId);
