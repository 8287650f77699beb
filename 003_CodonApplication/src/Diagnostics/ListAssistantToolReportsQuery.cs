using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Reads the reports filed against a tool, optionally limited in number and filtered by status.
/// Unlike the platform-admin-only <c>ListToolReportsQuery</c>, this is the assistant-facing view.
/// </summary>
public sealed record ListAssistantToolReportsQuery(
    string? ToolName,
    int? Limit,
    ToolReportStatus? Status) : IQuery<AssistantToolReportListView>;
