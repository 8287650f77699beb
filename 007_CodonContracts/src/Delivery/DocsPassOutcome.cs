using Codon.Domain.Delivery;

namespace Codon.Contracts.Delivery;

/// <summary>
/// Result of an explicit-trigger documentation-refresh pass. Succeeded when the
/// triggered pass completed; <see cref="TouchedPages"/> is what it wrote back
/// (empty when nothing needed updating or the pass succeeded without changes).
/// </summary>
public sealed record DocsPassOutcome(
    bool Succeeded,
    IReadOnlyList<DocsTouchedPage> TouchedPages,
    string? FailureReason);
