using Codon.Contracts.Delivery;

namespace Codon.Contracts.Planning;

/// <summary>
/// Summary representation of a milestone for project planning views.
/// </summary>
public sealed record MilestoneSummary(
    Guid Id,
    string Title,
    string Description,
    DateOnly? Start,
    DateOnly? End,
    string State,
    int TotalItems,
    int DoneItems,
    Guid? EpicId,
    string? EpicTitle,
    IReadOnlyList<Guid> BlockedBy,
    RollbackRecordView Rollback = null
);

/// <summary>
/// Minimal epic reference: surface in UI.
/// </summary>
public sealed record EpicView(
    Guid Id,
    string Title
);
