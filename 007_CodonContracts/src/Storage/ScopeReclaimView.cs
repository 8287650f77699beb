/*
 * Per-scope entry giving the scope string, a reclaimed byte count and the item strings listed for
 * it.
 */
namespace Codon.Contracts.Storage;

public sealed record ScopeReclaimView(string Scope, long ReclaimedBytes, IReadOnlyList<string> Items);
