namespace Codon.Domain.Docs;

/// <summary>Strongly-typed identifier for a <see cref="DocPage"/> aggregate root.</summary>
public readonly record struct DocPageId(Guid Value)
{
    /// <summary>
    /// CreateVersion7 puts a millisecond timestamp first, so newer ids generally sort after older
    /// ones.
    /// </summary>
    public static DocPageId New() => new(Guid.CreateVersion7());
}

/// <summary>
/// Strongly-typed identifier for a single <see cref="DocPageHistoryEntry"/> snapshot. A page edit
/// appends a new entry rather than overwriting the previous one (Codon.md invariant 9 --
/// versioning/history).
/// </summary>
public readonly record struct DocPageHistoryEntryId(Guid Value)
{
    public static DocPageHistoryEntryId New() => new(Guid.CreateVersion7());
}
