using System.Text.Json;

namespace Codon.Contracts.Planning;

/// <summary>
/// Projected work item data suitable for display in a list or table.
/// </summary>
public sealed record WorkItemListItem(
    Guid Id,
    string Title,
    string Description,
    string Type,
    string Priority,
    string Status,
    int? Estimate,
    DateOnly? DueDate,
    IReadOnlyList<LabelView> Labels,
    IReadOnlyList<Guid> BlockedBy,
    Guid? MilestoneId,
    string? MilestoneTitle,
    Guid? ParentId,
    string? ParentTitle,
    int Version
);
