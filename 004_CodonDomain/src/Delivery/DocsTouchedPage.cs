namespace Codon.Domain.Delivery;

/// <summary>One page a milestone's docs phase touched (created, updated or deleted) — the
/// roll-up's sources list.</summary>
public sealed record DocsTouchedPage(Guid Id, string Title, string Slug);
