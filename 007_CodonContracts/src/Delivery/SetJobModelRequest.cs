using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Delivery;

/// <summary>An owner's override of which model a not-yet-started job's next attempt runs under. A <c>null</c> Model clears the override back to the tracker's desired model.</summary>
public sealed record SetJobModelRequest([property: StringLength(200)] string? Model);
