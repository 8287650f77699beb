using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A secret a worker presents to enrol. Only the hash is stored. Any active token
/// enrols any worker, so a token is useful multiple times — one token can register
/// many workers, which is what makes host autoscaling possible without an admin
/// step per machine.
/// </summary>
public sealed class WorkerToken : AggregateRoot<WorkerTokenId>
{
    private WorkerToken()
    {
    }

    public string Label { get; private init; } = null!;
    public string TokenHash { get; private init; } = null!;
    public string CreatedByExternalId { get; private init; } = null!;
    public DateTimeOffset CreatedAt { get; private init; }
    public DateTimeOffset? ExpiresAt { get; private init; }
    public DateTimeOffset? RevokedAt { get; private set; }
    public DateTimeOffset? LastUsedAt { get; private set; }

    /// <summary>
    /// expiresAt is not compared with the current time. A past value leaves the token inactive from
    /// the moment it is created.
    /// </summary>
    public static WorkerToken Create(
        string label,
        string tokenHash,
        string createdByExternalId,
        DateTimeOffset? expiresAt) =>
        new()
        {
            Id = WorkerTokenId.New(),
            Label = Guard.NotBlank(label, nameof(label)),
            TokenHash = Guard.NotBlank(tokenHash, nameof(tokenHash)),
            CreatedByExternalId = Guard.NotBlank(createdByExternalId, nameof(createdByExternalId)),
            CreatedAt = DateTimeOffset.UtcNow,
            ExpiresAt = expiresAt,
        };

    /// <summary>
    /// Expiry is exclusive: when now equals ExpiresAt, the token is already inactive. Revocation is
    /// permanent.
    /// </summary>
    public bool IsActive(DateTimeOffset now) =>
        RevokedAt is null && (ExpiresAt is null || ExpiresAt > now);

    /// <summary>
    /// The first revocation time is kept, and repeat calls do nothing.
    /// </summary>
    public void Revoke() => RevokedAt ??= DateTimeOffset.UtcNow;

    /// <summary>
    /// The token's activity is not checked here.
    /// </summary>
    public void MarkUsed() => LastUsedAt = DateTimeOffset.UtcNow;
}
