using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Reads the platform's quality reports: what implementing agents filed about their own tools,
/// optionally filtered by status, with a count per status. Platform-admin only.
/// </summary>
public sealed class ListToolReportsQueryHandler(IToolReportRepository reports, IPlatformAdminPolicy admin)
    : IQueryHandler<ListToolReportsQuery, ToolReportListView>
{
    public async Task<ToolReportListView> HandleAsync(ListToolReportsQuery query, CancellationToken cancellationToken)
    {
        // The admin check runs before any report is read.
        await admin.EnsureAdminAsync("view tool reports", cancellationToken);

        var all = await reports.ListAsync(cancellationToken);
        // The status filter narrows only the listed reports. The counts below always cover every
        // report.
        var filtered = query.Status is { } status ? all.Where(report => report.Status == status) : all;

        return new ToolReportListView(
            filtered.Select(ToolReportViews.ToView).ToList(),
            Enum.GetValues<ToolReportStatus>()
                .Select(state => new ToolReportStatusCount(state.ToString(), all.Count(report => report.Status == state)))
                .ToList());
    }
}
