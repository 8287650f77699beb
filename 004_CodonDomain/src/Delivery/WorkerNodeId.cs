namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="WorkerNode"/> aggregate root.</summary>
public readonly record struct WorkerNodeId(Guid Value)
{
    /// <summary>
    /// Version 7 GUID; creation order is roughly recoverable from sort order.
    /// </summary>
    public static WorkerNodeId New() => new(Guid.CreateVersion7());
}
