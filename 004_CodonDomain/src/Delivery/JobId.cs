namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="Job"/> aggregate root.</summary>
public readonly record struct JobId(Guid Value)
{
    /// <summary>
    /// Version 7 GUID, so newer jobs generally sort after older ones.
    /// </summary>
    public static JobId New() => new(Guid.CreateVersion7());
}
