namespace Codon.Contracts.Planning;

/// <summary>Kanban card projection.</summary>
public sealed record WorkItemCard(
    Guid Id,
    string Title,
    string Description,
    string Type,
    string Priority,
    string Status,
    int? Estimate,
    DateOnly? DueDate,
    int Position,
    IReadOnlyList<LabelView> Labels,
    IReadOnlyList<Guid> BlockedBy,
    Guid? MilestoneId,
    Guid? ParentId,
    int Version);

/// <summary>Add request: skips type/priority/estimate.</summary>
public sealed record AddWorkItemRequest(string Title, string Description, string Status);

/// <summary>Update request. Version is the optimistic-concurrency token.</summary>
public sealed record UpdateWorkItemRequest(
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
    Guid? ParentId,
    int? Version = null);
