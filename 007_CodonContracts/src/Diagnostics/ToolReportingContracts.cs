/*
 * Records that carry tool report data: summaries with triage status, list results with a total or
 * per-status counts, and requests that set status, resolution and canonical report for one report
 * or several.
 */
using Codon.Domain;

namespace Codon.Contracts.Diagnostics;

public sealed record ToolReportSummaryView(
	Guid Id,
	string Agent,
	string ToolName,
	string Title,
	string ProjectId,
	DateTimeOffset CreatedAt,
	int DescriptionLength,
	string Status,
	string Resolution,
	Guid? CanonicalReportId,
	DateTimeOffset? StatusChangedAt,
	string StatusChangedBy);

/// <summary>
/// TotalCount is held apart from Reports, so it need not equal the number of reports in the list.
/// </summary>
public sealed record AssistantToolReportListView(
	IReadOnlyList<ToolReportSummaryView> Reports,
	int TotalCount);

public sealed record ToolReportStatusCount(
	string Status,
	int Count);

public sealed record ToolReportListView(
	IReadOnlyList<ToolReportView> Reports,
	IReadOnlyList<ToolReportStatusCount> StatusCounts);

public sealed record TriageToolReportRequest(
	string Status,
	string? Resolution,
	Guid? CanonicalReportId);

/// <summary>
/// Holds one Status, Resolution and CanonicalReportId shared by every id in ReportIds, rather than
/// values for each report.
/// </summary>
public sealed record TriageToolReportsRequest(
	IReadOnlyList<Guid> ReportIds,
	string Status,
	string? Resolution,
	Guid? CanonicalReportId);
