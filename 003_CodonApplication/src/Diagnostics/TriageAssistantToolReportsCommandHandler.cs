using Codon.Application.Abstractions;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Common;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

public sealed partial class TriageAssistantToolReportsCommandHandler
{
    /// <summary>
    /// The run-level gate comes first. Each distinct id is then checked and triaged on its own,
    /// in input order, as the triggering user; a report the user may not triage is answered as
    /// not found, like the read path, and later ids still run.
    /// </summary>
    public async Task<IReadOnlyList<ToolReportTriageOutcome>> HandleAsync(
        TriageAssistantToolReportsCommand command, CancellationToken cancellationToken)
    {
        await guard.EnsureAsync(cancellationToken);

        var outcomes = new List<ToolReportTriageOutcome>();
        foreach (var reportId in command.ReportIds.Distinct())
        {
            var id = new ToolReportId(reportId);
            var report = await reports.GetAsync(id, cancellationToken);
            if (!await IsTriageableAsync(report, id, command.Status, cancellationToken))
            {
                outcomes.Add(new ToolReportTriageOutcome(reportId, false, $"Tool report '{reportId}' was not found."));
                continue;
            }

            try
            {
                await triage.TriageAsync(
                    id, command.Status, command.Resolution,
                    command.CanonicalReportId is { } canonical ? new ToolReportId(canonical) : null,
                    execution.UserExternalId!, cancellationToken);
                outcomes.Add(new ToolReportTriageOutcome(reportId, true, $"Report {reportId} marked {command.Status}."));
            }
            catch (Exception exception) when (exception is DomainException or NotFoundException)
            {
                outcomes.Add(new ToolReportTriageOutcome(reportId, false, exception.Message));
            }
        }

        return outcomes;
    }
}
