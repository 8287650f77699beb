/*
 * Wraps a Guid so approval ids can't mix with other ids.
 */
namespace Codon.Domain.Delivery;

public readonly record struct JobApprovalId(Guid Value)
{
    /// <summary>
    /// Version 7 GUIDs lead with a timestamp, so new ids sort roughly by creation time.
    /// </summary>
    public static JobApprovalId New() => new(Guid.CreateVersion7());
}
