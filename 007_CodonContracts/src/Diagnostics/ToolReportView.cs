namespace Codon.Contracts.Diagnostics;

/// <summary>Read-side view of a <c>ToolReport</c> row.</summary>
public sealed record ToolReportView(
    Guid Id,
    string Agent,
    string ToolName,
    string Title,
    string Description,
    string? ProjectId,
    DateTimeOffset CreatedAt,
    string Status,
    string? Resolution,
    Guid? CanonicalReportId,
    DateTimeOffset? StatusChangedAt,
    string? StatusChangedBy);
