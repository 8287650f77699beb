using System.ComponentModel.DataAnnotations;

namespace Codon.Contracts.Delivery;

/// <summary>Phase 15.7: an owner's request to roll a merged milestone back. The UI blocks a blank reason; the server re-validates.</summary>
public sealed record RollbackMilestoneRequest([property: StringLength(1000)] string? Reason);
