/*
 * Declares the message records for filing, listing and triaging tool reports, each tied to its
 * result type through ICommand or IQuery. Every submit field is nullable, so validating them is
 * left to the handler. ToolReportOutcome pairs an outcome kind with an optional report id and
 * message.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Common;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Outcome of filing (or updating) a platform-tool report.
/// </summary>
public sealed record ToolReportOutcome(
    ToolReportOutcomeKind Kind,
    Guid? ReportId,
    string? Message)
{
    /// <summary>
    /// Builds a rejection with the Rejected kind, no report id and the given message text.
    /// </summary>
    public static ToolReportOutcome Error(string message) =>
        new(ToolReportOutcomeKind.Rejected, null, message);
}

/// <summary>
/// Files a diagnostic report from a platform tool.
/// </summary>
public sealed record SubmitToolReportCommand(
    string? Agent,
    string? ToolName,
    string? Title,
    string? Description,
    string? ReportId,
    bool Withdraw,
    ProjectId? ProjectId,
    string? ReporterId) : ICommand<ToolReportOutcome>;

public sealed record ListToolReportsQuery(ToolReportStatus? Status) : IQuery<ToolReportListView>;

public sealed record TriageToolReportCommand(
    ToolReportId Id,
    ToolReportStatus Status,
    string? Resolution,
    ToolReportId? CanonicalReportId) : ICommand<Unit>;

public sealed record TriageToolReportsCommand(
    IReadOnlyList<ToolReportId> Ids,
    ToolReportStatus Status,
    string? Resolution,
    ToolReportId? CanonicalReportId) : ICommand<IReadOnlyList<ToolReportTriageOutcome>>;
