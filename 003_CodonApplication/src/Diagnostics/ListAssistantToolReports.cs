/*
 * Lists tool reports for an assistant run. The guard's run-level check comes first, then all
 * reports are loaded and filtered by the optional status and tool name. The result is narrowed to
 * reports with no project or whose project the triggering user can read, and each is mapped to a
 * summary through the shared ToolReportViews mappers.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Common;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

public sealed class ListAssistantToolReportsQueryHandler(
    IToolReportRepository reports,
    AssistantToolReportAccessGuard guard) : IQueryHandler<ListAssistantToolReportsQuery, AssistantToolReportListView>
{
    private const int DefaultLimit = 50;

    public async Task<AssistantToolReportListView> HandleAsync(
        ListAssistantToolReportsQuery query, CancellationToken cancellationToken)
    {
        await guard.EnsureAsync(cancellationToken);

        var all = await reports.ListAsync(cancellationToken);
        // A null Status or ToolName applies no filter on that field, and tool names match ignoring
        // case.
        var filtered = all
            .Where(report => query.Status is null || report.Status == query.Status)
            .Where(report => query.ToolName is null
                || string.Equals(report.ToolName, query.ToolName, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Each distinct project is checked once, so ten reports from one project cost a single
        // access check.
        var accessible = new HashSet<ProjectId>();
        foreach (var projectId in filtered.Select(report => report.ProjectId).Distinct())
        {
            if (projectId is not null && await guard.CanReadReportAsync(projectId, cancellationToken))
            {
                accessible.Add(projectId.Value);
            }
        }

        // Reports without a project stay visible, matching CanReadReportAsync's rule for them. The
        // total is counted after this access filter.
        var visible = filtered
            .Where(report => report.ProjectId is null || accessible.Contains(report.ProjectId.Value))
            .ToList();
        // A missing limit becomes 50, and zero or a negative limit becomes 1; for example, Limit =
        // -5 returns at most one summary.
        var limit = Math.Max(1, query.Limit ?? DefaultLimit);

        return new AssistantToolReportListView(
            [.. visible.Take(limit).Select(ToolReportViews.ToSummary)],
            visible.Count);
    }
}

/// <summary>
/// The shared shape mapping behind both assistant handlers — one home, so the
/// summary and the full view can never drift apart in anything but how much of
/// the description they carry.
/// </summary>
internal static class ToolReportViews
{
    public static ToolReportView ToView(ToolReport report)
        => new(
            report.Id.Value,
            report.Agent,
            report.ToolName,
            report.Title,
            report.Description,
            report.ProjectId?.Value,
            report.CreatedAt,
            report.Status.ToString(),
            report.Resolution,
            report.CanonicalReportId?.Value,
            report.StatusChangedAt,
            report.StatusChangedBy);

    /// <summary>
    /// Carries only the description's length, while ToView carries the full text.
    /// </summary>
    public static ToolReportSummaryView ToSummary(ToolReport report)
        => new(
            report.Id.Value,
            report.Agent,
            report.ToolName,
            report.Title,
            report.ProjectId?.Value,
            report.CreatedAt,
            report.Description.Length,
            report.Status.ToString(),
            report.Resolution,
            report.CanonicalReportId?.Value,
            report.StatusChangedAt,
            report.StatusChangedBy);
}
