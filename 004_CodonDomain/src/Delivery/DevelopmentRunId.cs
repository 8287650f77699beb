namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="DevelopmentRun"/> aggregate root.</summary>
public readonly record struct DevelopmentRunId(Guid Value)
{
    /// <summary>
    /// Time-ordered version 7 GUID, like the other identifiers in this domain.
    /// </summary>
    public static DevelopmentRunId New() => new(Guid.CreateVersion7());
}
