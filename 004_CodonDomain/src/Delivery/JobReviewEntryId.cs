namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="JobReviewEntry"/>.</summary>
public readonly record struct JobReviewEntryId(Guid Value)
{
    /// <summary>
    /// Version 7 GUID, so entries sort roughly by creation time.
    /// </summary>
    public static JobReviewEntryId New() => new(Guid.CreateVersion7());
}
