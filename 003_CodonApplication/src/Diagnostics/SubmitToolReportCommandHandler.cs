/*
 * Turns one agent's tool report submission into a Created, Duplicate, Amended, Withdrawn, Rejected
 * or Error outcome, each with a message the agent reads back. HandleAsync routes on the report id:
 * a blank id goes to CreateAsync (or to an error when withdrawing), and any other id goes to
 * UpdateAsync. Before adding, creation looks for a report with the same normalized title among the
 * caller's own reports for the same tool and project, and it echoes up to five of them. An update
 * must match the stored report's agent, project and reporter before the report is removed or
 * amended. Each write is committed through the unit of work right after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>
/// Records what an implementing agent reported about its own tool: files a new report, or amends
/// or withdraws one the same agent filed earlier.
/// </summary>
public sealed class SubmitToolReportCommandHandler(
    IToolReportRepository reports,
    IUnitOfWork unitOfWork)
    : ICommandHandler<SubmitToolReportCommand, ToolReportOutcome>
{
    /// <summary>
    /// Character caps applied after trimming; the agent and tool names also use MaxTitle.
    /// </summary>
    private const int MaxTitle = 300;
    private const int MaxDescription = 8_000;

    /// <summary>How many same-tool reports are echoed back as the agent files one.</summary>
    private const int KnownReportsLimit = 5;

    /// <summary>
    /// Appended only to Created and Duplicate messages; the leading blank line separates it from
    /// the known-reports list.
    /// </summary>
    private const string Guidance =
        "\n\nOne report per distinct problem: check the list above before filing; to correct a "
        + "report you filed, call this tool again with its id (set withdraw to true to withdraw a "
        + "mistaken report) instead of sending a follow-up message.";

    public Task<ToolReportOutcome> HandleAsync(SubmitToolReportCommand command, CancellationToken cancellationToken)
    {
        // The agent is trimmed and capped before either route, so " bot " and "bot" compare equal
        // both in the duplicate search and in the ownership check.
        var agent = Trim(command.Agent, MaxTitle, fallback: "unknown agent");
        var reportId = command.ReportId?.Trim();

        // A null, empty or whitespace-only id means a new report; a withdraw request needs an id,
        // so it returns an error without reading or writing storage.
        if (string.IsNullOrEmpty(reportId))
        {
            return command.Withdraw
                ? Task.FromResult(ToolReportOutcome.Error(
                    "A report id is required to withdraw a report. Continue with your task."))
                : CreateAsync(agent, command, cancellationToken);
        }

        return UpdateAsync(agent, reportId, command, cancellationToken);
    }

    private async Task<ToolReportOutcome> CreateAsync(string agent, SubmitToolReportCommand command, CancellationToken cancellationToken)
    {
        var toolName = Trim(command.ToolName, MaxTitle, fallback: "unknown tool");
        var title = Trim(command.Title, MaxTitle, fallback: "Tool report");

        // Loads every report and filters in memory. The project id and reporter must match
        // exactly, the agent ignoring case and the tool name after NormalizeTitle, so the same
        // agent's reports in another project never count as duplicates.
        var all = await reports.ListAsync(cancellationToken);
        var ownForTool = all
            .Where(r => r.ProjectId == command.ProjectId
                && string.Equals(r.Agent, agent, StringComparison.OrdinalIgnoreCase)
                && string.Equals(r.ReporterId, command.ReporterId, StringComparison.Ordinal)
                && string.Equals(
                    ToolReport.NormalizeTitle(r.ToolName),
                    ToolReport.NormalizeTitle(toolName),
                    StringComparison.Ordinal))
            .ToList();

        // Only titles are compared, so a report with the same title but a new description is still
        // refused and the earlier id is returned instead.
        var duplicate = ownForTool.FirstOrDefault(r =>
            string.Equals(
                ToolReport.NormalizeTitle(r.Title),
                ToolReport.NormalizeTitle(title),
                StringComparison.Ordinal));
        if (duplicate is not null)
        {
            return new ToolReportOutcome(
                ToolReportOutcomeKind.Duplicate,
                duplicate.Id.Value,
                $"An identical report already exists (id {duplicate.Id.Value}, raised "
                + $"{duplicate.CreatedAt:yyyy-MM-dd}) — no new report created. Continue with your task."
                + KnownReports(toolName, ownForTool)
                + Guidance);
        }

        // A missing description becomes "(no description)", and a longer one is cut to 8,000
        // characters.
        var report = ToolReport.Create(
            agent,
            toolName,
            title,
            Trim(command.Description, MaxDescription, fallback: "(no description)"),
            command.ProjectId,
            command.ReporterId);

        reports.Add(report);
        await unitOfWork.SaveChangesAsync(cancellationToken);

        return new ToolReportOutcome(
            ToolReportOutcomeKind.Created,
            report.Id.Value,
            $"Report submitted to the platform maintainers (id {report.Id.Value}, raised "
            + $"{report.CreatedAt:yyyy-MM-dd})." + KnownReports(toolName, [report, .. ownForTool]) + Guidance);
    }

    /// <summary>
    /// Lets the implementing agent that filed a report correct or withdraw it. Only the agent,
    /// project and reporter that filed the report may change it.
    /// </summary>
    private async Task<ToolReportOutcome> UpdateAsync(
        string agent,
        string reportId,
        SubmitToolReportCommand command,
        CancellationToken cancellationToken)
    {
        // A trimmed id that is not a Guid gets Error rather than Rejected, because there is no
        // Guid to put in the message.
        if (!Guid.TryParse(reportId, out var guid))
        {
            return ToolReportOutcome.Error(
                $"The report id '{reportId}' is not a valid identifier. Continue with your task.");
        }

        var report = await reports.GetAsync(new ToolReportId(guid), cancellationToken);
        if (report is null)
        {
            return Rejected(guid, command.Withdraw, "it does not exist.");
        }

        // Checks run in order and stop at the first failure, so the message gives one reason. A
        // stored report without a project id can never be changed, even when the command's
        // ProjectId is also null.
        if (!string.Equals(report.Agent, agent, StringComparison.OrdinalIgnoreCase))
        {
            return Rejected(guid, command.Withdraw,
                $"it belongs to '{report.Agent}'; you can only amend or withdraw reports you filed yourself.");
        }

        if (report.ProjectId is null || report.ProjectId != command.ProjectId)
        {
            return Rejected(guid, command.Withdraw,
                "it was filed for a different project; you can only amend or withdraw reports you filed yourself.");
        }

        if (!string.Equals(report.ReporterId, command.ReporterId, StringComparison.Ordinal))
        {
            return Rejected(guid, command.Withdraw,
                "it was filed by another agent; you can only amend or withdraw reports you filed yourself.");
        }

        // Withdrawing deletes the report outright and ignores any title or description sent with
        // it.
        if (command.Withdraw)
        {
            reports.Remove(report);
            await unitOfWork.SaveChangesAsync(cancellationToken);
            return new ToolReportOutcome(ToolReportOutcomeKind.Withdrawn, guid, $"Report {guid} withdrawn. Continue with your task.");
        }

        // A blank field keeps the current value: sending only a new title keeps the old
        // description.
        var title = TrimToNull(command.Title, MaxTitle);
        var description = TrimToNull(command.Description, MaxDescription);
        if (title is null && description is null)
        {
            // command.Withdraw is always false here, so the message reads "could not be amended".
            return Rejected(guid, command.Withdraw, "provide a new title or description to amend.");
        }

        report.Amend(title ?? report.Title, description ?? report.Description);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return new ToolReportOutcome(ToolReportOutcomeKind.Amended, guid, $"Report {guid} amended. Continue with your task.");
    }

    private static ToolReportOutcome Rejected(Guid reportId, bool withdraw, string reason) => new(
        ToolReportOutcomeKind.Rejected,
        reportId,
        $"Report {reportId} could not be {(withdraw ? "withdrawn" : "amended")}: {reason} Continue with your task.");

    /// <summary>
    /// One compact line per report: a new one's "is this already known?" answer must not cost a
    /// second query-tool call on detail the model cannot act on anyway.
    /// </summary>
    private static string KnownReports(string toolName, List<ToolReport> reports)
    {
        // An empty list adds no heading at all.
        if (reports.Count == 0)
        {
            return string.Empty;
        }

        var lines = reports.Take(KnownReportsLimit).Select(report =>
            $"\n- {report.Id.Value.ToString()} — {report.Title} — {report.Agent}, {report.CreatedAt:yyyy-MM-dd}");

        return $"\n\nKnown reports for '{toolName}':" + string.Concat(lines);
    }

    /// <summary>
    /// Null or whitespace gives the fallback; otherwise the trimmed text is cut to max, so "  abcd
    /// " with max 2 becomes "ab".
    /// </summary>
    private static string Trim(string? value, int max, string fallback)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return fallback;
        }

        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }

    /// <summary>
    /// Same trimming and cap as Trim, but it returns null so the caller can tell that no value was
    /// given.
    /// </summary>
    private static string? TrimToNull(string? value, int max)
    {
        var trimmed = value?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return null;
        }

        return trimmed.Length <= max ? trimmed : trimmed[..max];
    }
}
