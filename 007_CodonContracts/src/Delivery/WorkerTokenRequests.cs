using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Delivery;

/// <summary>Request to mint a per-user worker credential (its own identity, its own access grants).</summary>
public sealed record CreateWorkerTokenRequest(
    [property: StringLength(128)] string Label,
    [property: Range(1, 3650)] int? ExpiresInDays);

/// <summary>Request to switch a worker to/from draining: it keeps working its current job but claims no new
/// work (a graceful shutdown), and a human can bring it back without re-enrolling.</summary>
public sealed record SetWorkerDrainRequest(bool Draining);

/// <summary>Reclaim this worker's cached storage copies for the given grant roots — only orphaned checkouts
/// (no running job) are removed. Empty/absent <see cref="Scopes"/> reclaims every grant this worker cached.</summary>
public sealed record ReclaimWorkerStorageRequest(IReadOnlyList<string>? Scopes);
