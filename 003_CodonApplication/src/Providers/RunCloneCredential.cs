namespace Codon.Application.Providers;

/// <summary>
/// A HTTPS clone URI carrying a short-lived, narrowly-scoped credential for a remote CI run.
/// </summary>
/// <param name="CloneUrl">The clone address to hand the remote backend.</param>
/// <param name="TokenId">The provider's token record, kept so the credential can be revoked afterwards.</param>
/// <param name="ExpiresAt">When the credential stops working, if the provider reports it.</param>
public sealed record RunCloneCredential(string CloneUrl, string? TokenId, DateTimeOffset? ExpiresAt);
