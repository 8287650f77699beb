namespace Codon.Domain.Delivery;

/// <summary>Strongly-typed identifier for a <see cref="DeviceToken"/>.</summary>
public readonly record struct DeviceTokenId(Guid Value)
{
    /// <summary>
    /// Version 7 GUID, so newer tokens generally sort after older ones.
    /// </summary>
    public static DeviceTokenId New() => new(Guid.CreateVersion7());
}
