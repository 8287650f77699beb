using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>A run's local credential as read by <see cref="IDevelopmentRunRepository.GetLocalCredentialAsync"/>.</summary>
public sealed record RunLocalCredential(
    string Url,
    string TokenId,
    DateTimeOffset? ExpiresAt,
    RunStatus Status);
