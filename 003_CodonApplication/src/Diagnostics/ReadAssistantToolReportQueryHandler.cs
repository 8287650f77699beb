/*
 * Returns one tool report's full view to an assistant run after the guard's run-level check. A
 * report that doesn't exist and one the triggering user can't read both raise the same
 * NotFoundException, so the caller can't tell the two cases apart.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

public sealed class ReadAssistantToolReportQueryHandler(
    IToolReportRepository reports,
    AssistantToolReportAccessGuard guard) : IQueryHandler<ReadAssistantToolReportQuery, ToolReportView>
{
    public async Task<ToolReportView> HandleAsync(ReadAssistantToolReportQuery query, CancellationToken cancellationToken)
    {
        await guard.EnsureAsync(cancellationToken);

        var report = await reports.GetAsync(new ToolReportId(query.ReportId), cancellationToken);
        if (report is null || !await guard.CanReadReportAsync(report.ProjectId, cancellationToken))
        {
            throw new NotFoundException($"Tool report '{query.ReportId}' was not found.");
        }

        return ToolReportViews.ToView(report);
    }
}
