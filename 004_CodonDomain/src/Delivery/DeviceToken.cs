using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A long-lived, operator-issued token authorized for the whole Codon HTTP API (Codon VS Code
/// Extension). Unlike <see cref="WorkerRuntimeToken"/> — bound to one worker
/// and scoped to worker endpoints — a device token works on every endpoint, exactly like a
/// Discord-session claim, so devices can read and write directly (the monolith endpoints are
/// unchanged) without holding OIDC credentials.
/// </summary>
public sealed class DeviceToken : AggregateRoot<DeviceTokenId>
{
    private DeviceToken() { }

    /// <summary>An operator's label for the device ("my laptop").</summary>
    public string Label { get; private init; } = null!;
    public string TokenHash { get; private init; } = null!;
    public string CreatedByExternalId { get; private init; } = null!;
    public DateTimeOffset CreatedAt { get; private init; }
    public DateTimeOffset? ExpiresAt { get; private init; }
    public DateTimeOffset? RevokedAt { get; private set; }
    public DateTimeOffset? LastUsedAt { get; private set; }

    public static DeviceToken Create(
        string label,
        string tokenHash,
        string createdByExternalId,
        DateTimeOffset? expiresAt) => new()
        {
            Id = DeviceTokenId.New(),
            Label = Guard.NotBlank(label, nameof(label)),
            TokenHash = Guard.NotBlank(tokenHash, nameof(tokenHash)),
            CreatedByExternalId = Guard.NotBlank(createdByExternalId, nameof(createdByExternalId)),
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        };

    /// <summary>
    /// With no ExpiresAt the token never expires. The comparison is strict, so at the exact
    /// ExpiresAt instant the token is already inactive. A revoked token stays inactive whatever its
    /// expiry.
    /// </summary>
    public bool IsActive(DateTimeOffset now) => RevokedAt is null && (ExpiresAt is not { } expiresAt || expiresAt > now);

    /// <summary>
    /// ??= keeps the first revocation time, so revoking again changes nothing.
    /// </summary>
    public void Revoke() => RevokedAt ??= DateTimeOffset.UtcNow;

    /// <summary>
    /// This stamps use whether or not the token is active or revoked.
    /// </summary>
    public void MarkUsed() => LastUsedAt = DateTimeOffset.UtcNow;
}
