/*
 * Lets a platform admin delete one tool report. The admin check runs first, then the report must
 * exist. Deletion is refused while any other report still names it as its canonical report, so no
 * duplicate is left pointing at a removed report. The removal is committed with a single save.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Diagnostics;

namespace Codon.Application.Diagnostics;

public sealed class DeleteToolReportCommandHandler(
    IToolReportRepository reports,
    IPlatformAdminPolicy admin,
    IUnitOfWork unitOfWork) : ICommandHandler<DeleteToolReportCommand, Unit>
{
    public async Task<Unit> HandleAsync(DeleteToolReportCommand command, CancellationToken cancellationToken)
    {
        await admin.EnsureAdminAsync("delete tool reports", cancellationToken);

        var report = await reports.GetAsync(command.Id, cancellationToken)
            ?? throw new NotFoundException($"Tool report '{command.Id.Value}' was not found.");

        // Every report is loaded and scanned in memory. For example, if two reports carry this id
        // as CanonicalReportId, deletion fails and the message reports 2 duplicate(s).
        var dependents = (await reports.ListAsync(cancellationToken))
            .Where(other => other.CanonicalReportId == command.Id)
            .ToList();
        if (dependents.Count > 0)
        {
            throw new DomainException(
                $"Tool report '{command.Id.Value}' is the canonical report of {dependents.Count} " +
                $"duplicate(s); re-triage those duplicates first.");
        }

        reports.Remove(report);
        await unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
