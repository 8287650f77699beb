/*
 * Pairs a reclaim target with the scope strings requested for it.
 */
namespace Codon.Contracts.Storage;

public sealed record ReclaimStorageRequest(
    ReclaimStorageTarget Target,
    IReadOnlyList<string> Scopes);
