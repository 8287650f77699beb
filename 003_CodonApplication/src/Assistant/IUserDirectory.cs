using Codon.Contracts.Assistant;

namespace Codon.Application.Assistant;

/// <summary>Resolves a stable external user id to its display identity (login + avatar) for rendering.
/// External ids are pass-through identifiers — a user is never materialised as a row — so this fetches on
/// demand and does NOT cache at read time: credentials are per request, so a login exchanged for a
/// user's own token could poison a shared cache and lingering cached avatar bytes would need explicit
/// erasure support. Callers bound fan-out by resolving only a conversation's distinct authors.</summary>
public interface IUserDirectory
{
    /// <summary>
    /// One remote lookup per call with no cache, so resolve each distinct author once rather than
    /// once per message.
    /// </summary>
    Task<ChatAuthor> GetAsync(string externalId, CancellationToken cancellationToken = default);
}
