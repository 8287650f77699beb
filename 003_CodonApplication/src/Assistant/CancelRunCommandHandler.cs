/*
 * Loads the run by id and checks the caller's access to the run's project. It then stores the
 * cancel request and only after that save signals the in-process canceller, so a failed lookup,
 * access check or save means Cancel is never called.
 */
using System.Text.Json;
using Codon.Contracts.Assistant;
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Assistant;
using Codon.Domain.Common;
using Codon.Application.Realtime;

namespace Codon.Application.Assistant;

// ---------------- CancelRun ----------------

/// <summary>
/// Cancels an in-flight run: flags the run as cancellation-requested and asks the background
/// executor to abort the agent.
/// </summary>
public sealed class CancelRunCommandHandler : ICommandHandler<CancelRunCommand, Unit>
{
    private readonly IAgentRunRepository runs;
    private readonly IAgentRunCanceller canceller;
    private readonly IProjectAccessPolicy access;
    private readonly IUnitOfWork unitOfWork;

    public CancelRunCommandHandler(
        IAgentRunRepository runs,
        IAgentRunCanceller canceller,
        IProjectAccessPolicy access,
        IUnitOfWork unitOfWork)
    {
        this.runs = runs;
        this.canceller = canceller;
        this.access = access;
        this.unitOfWork = unitOfWork;
    }

    public async Task<Unit> HandleAsync(CancelRunCommand command, CancellationToken cancellationToken)
    {
        // An unknown run id throws before any access check or state change.
        var run = await this.runs.GetAsync(command.RunId, cancellationToken)
            ?? throw new NotFoundException($"Run '{command.RunId.Value}' was not found.");

        // Access is checked against the project stored on the run, not anything the command
        // supplies.
        await this.access.EnsureCanAccessAsync(run.ProjectId, cancellationToken);

        run.RequestCancel();
        await this.unitOfWork.SaveChangesAsync(cancellationToken);

        // This runs after the save, so the cancellation request is already persisted when the
        // executor is asked to abort.
        this.canceller.Cancel(command.RunId);
        return Unit.Value;
    }
}
