/*
 * Sets a tool report's triage status, for platform admins singly or in batches.
 * TriageToolReportService does the work: it loads the report, checks a named canonical report for
 * a Duplicate triage, and applies the triage. It then repoints any duplicates of this report onto
 * the new canonical, saves once, and publishes a change notice. The batch handler records a
 * per-report outcome instead of stopping at the first domain or not-found failure.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Assistant;
using Codon.Application.Realtime;
using Codon.Contracts.Diagnostics;
using Codon.Domain.Common;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

/// <summary>One report's triage — shared by the single and batch handlers.</summary>
public sealed class TriageToolReportService(
    IToolReportRepository reports,
    IUnitOfWork unitOfWork,
    IRealtimeNotifier notifier)
{
    public async Task TriageAsync(
        ToolReportId id, ToolReportStatus status, string? resolution,
        ToolReportId? canonicalReportId, string actor, CancellationToken cancellationToken)
    {
        var report = await reports.GetAsync(id, cancellationToken)
            ?? throw new NotFoundException($"Tool report '{id.Value}' was not found.");

        // The canonical is checked only when it differs from the report itself, and a canonical
        // that is itself a Duplicate is refused.
        if (status == ToolReportStatus.Duplicate && canonicalReportId is { } canonicalId && canonicalId != id)
        {
            var canonical = await reports.GetAsync(canonicalId, cancellationToken)
                ?? throw new NotFoundException($"The canonical report '{canonicalId.Value}' was not found; name a report that exists.");
            if (canonical.Status == ToolReportStatus.Duplicate)
            {
                throw new DomainException(
                    $"The canonical report '{canonicalId.Value}' is itself a duplicate; name the report it collapses onto.");
            }
        }

        report.Triage(status, resolution, canonicalReportId, actor);

        // Re-point every duplicate of this report at the new canonical, in the
        // same unit of work — a partial repoint is never saved.
        if (status == ToolReportStatus.Duplicate)
        {
            // The list is materialised before repointing. For example, if B and C point at A and A
            // is triaged as a duplicate of D, then B and C are repointed to D.
            foreach (var other in (await reports.ListAsync(cancellationToken))
                .Where(other => other.CanonicalReportId == id).ToList())
            {
                other.Repoint(canonicalReportId!.Value);
            }
        }

        // The notice is published only after the save returns, so a failed save throws before
        // anything is published.
        await unitOfWork.SaveChangesAsync(cancellationToken);
        await notifier.PublishToolReportsChangedAsync(cancellationToken);
    }
}

public sealed class TriageToolReportCommandHandler(
    TriageToolReportService triage, IPlatformAdminPolicy admin, ICurrentUser user) : ICommandHandler<TriageToolReportCommand, Unit>
{
    public async Task<Unit> HandleAsync(TriageToolReportCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("triage tool reports", cancellationToken);
        await triage.TriageAsync(
            command.Id, command.Status, command.Resolution, command.CanonicalReportId,
            user.ExternalId, cancellationToken);
        return Unit.Value;
    }
}

public sealed class TriageToolReportsCommandHandler(
    TriageToolReportService triage, IPlatformAdminPolicy admin, ICurrentUser user)
    : ICommandHandler<TriageToolReportsCommand, IReadOnlyList<ToolReportTriageOutcome>>
{
    public async Task<IReadOnlyList<ToolReportTriageOutcome>> HandleAsync(
        TriageToolReportsCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("triage tool reports", cancellationToken);

        var outcomes = new List<ToolReportTriageOutcome>();
        // Repeated ids are dropped. Each remaining id is saved separately by the service, so
        // earlier successes stay saved even if a later id fails.
        foreach (var id in command.Ids.Distinct())
        {
            outcomes.Add(await TriageOneAsync(triage, command, id, user.ExternalId, cancellationToken));
        }

        return outcomes;
    }

    private static async Task<ToolReportTriageOutcome> TriageOneAsync(
        TriageToolReportService triage, TriageToolReportsCommand command,
        ToolReportId id, string actor, CancellationToken cancellationToken)
    {
        // Only DomainException and NotFoundException become failed outcomes. Any other exception
        // ends the whole batch.
        try
        {
            await triage.TriageAsync(
                id, command.Status, command.Resolution, command.CanonicalReportId, actor, cancellationToken);
            return new ToolReportTriageOutcome(id.Value, true, $"Report {id.Value} marked {command.Status}.");
        }
        catch (Exception exception) when (exception is DomainException or NotFoundException)
        {
            return new ToolReportTriageOutcome(id.Value, false, exception.Message);
        }
    }
}

public sealed partial class TriageAssistantToolReportsCommandHandler(
    IToolReportRepository reports,
    AssistantToolReportAccessGuard guard,
    TriageToolReportService triage,
    IAgentExecutionContext execution)
    : ICommandHandler<TriageAssistantToolReportsCommand, IReadOnlyList<ToolReportTriageOutcome>>
{
    /// <summary>
    /// Whether the triggering user may triage this report — for a Duplicate
    /// triage, that includes every duplicate already pointed at this report,
    /// since the triage repoints them too.
    /// </summary>
    private async Task<bool> IsTriageableAsync(
        ToolReport? report, ToolReportId id, ToolReportStatus status, CancellationToken cancellationToken)
    {
        // A missing report returns false, and so does one the user can't triage.
        // CanTriageReportAsync also rejects reports with no project.
        if (report is null || !await guard.CanTriageReportAsync(report.ProjectId, cancellationToken))
        {
            return false;
        }

        if (status != ToolReportStatus.Duplicate)
        {
            return true;
        }

        // TriageAsync repoints the duplicates of this report, so each of them must be triageable
        // too. If any one lies in a project the user can't read, the report is refused.
        foreach (var other in (await reports.ListAsync(cancellationToken)).Where(other => other.CanonicalReportId == id))
        {
            if (!await guard.CanTriageReportAsync(other.ProjectId, cancellationToken))
            {
                return false;
            }
        }

        return true;
    }
}
