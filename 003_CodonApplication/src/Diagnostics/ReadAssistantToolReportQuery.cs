using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Reads one report for the assistant-facing tools, rather than through the platform-admin-only
/// <c>GetToolReportQuery</c>.
/// </summary>
public sealed record ReadAssistantToolReportQuery(System.Guid ReportId) : IQuery<ToolReportView>;
