namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="WorkerToken"/>.</summary>
public readonly record struct WorkerTokenId(Guid Value)
{
    /// <summary>
    /// Time-ordered version 7 GUID, the same scheme as the other ids.
    /// </summary>
    public static WorkerTokenId New() => new(Guid.CreateVersion7());
}
