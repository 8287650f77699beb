/*
 * Result record pairing per-scope entries with one overall byte total, which this record does not
 * itself compute.
 */
namespace Codon.Contracts.Storage;

public sealed record ReclaimResultView(
    IReadOnlyList<ScopeReclaimView> Scopes,
    long TotalReclaimedBytes);
