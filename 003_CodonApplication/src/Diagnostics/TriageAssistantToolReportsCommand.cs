using System.Collections.Generic;
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Records an implementing agent's decision on several reports at once — one MCP call.
/// <para>
/// Batching this is deliberate, and connected to <c>ListAssistantToolReportsQuery</c>'s
/// <c>Limit</c>: a model triaging reports, one conversation turn each, cannot reliably walk a long
/// list without losing its place. One call per batch of reports is how the agents close the loop
/// they already know how to work a single report of.
/// </para>
/// </summary>
public sealed record TriageAssistantToolReportsCommand(
    IReadOnlyList<System.Guid> ReportIds,
    ToolReportStatus Status,
    string? Resolution,
    System.Guid? CanonicalReportId) : ICommand<IReadOnlyList<ToolReportTriageOutcome>>;
