using Codon.Contracts.Storage;

namespace Codon.Application.Storage;

/// <summary>The outcome of asking the host helper to delete — split from
/// <see cref="ReclaimResultView"/> because "the helper was unreachable" is not a
/// kind of cleanup result, and folding the two together would mean inventing one.</summary>
public sealed record HostReclaimDelivery(
    bool Applied,
    ReclaimResultView? Result,
    string? Error);
