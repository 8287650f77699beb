/*
 * Handles a project-deletion command by checking access to the project, erasing its recorded data,
 * then publishing a "projectDeleted" realtime event for it, and returns Unit since the command
 * yields no data.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;
using Codon.Application.Access;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Realtime;

namespace Codon.Application.Projects;

/// <summary>Erase a project and everything recorded for it.</summary>
public sealed record DeleteProjectCommand(ProjectId ProjectId) : ICommand<Unit>;

/// <summary>Performs the erasure and tells any connected clients the project is gone.</summary>
public sealed class DeleteProjectCommandHandler : ICommandHandler<DeleteProjectCommand, Unit>
{
    private readonly IProjectEraser _eraser;
    private readonly IProjectAccessPolicy _access;
    private readonly IRealtimeNotifier _notifier;

    public DeleteProjectCommandHandler(IProjectEraser eraser, IProjectAccessPolicy access, IRealtimeNotifier notifier) =>
        (_eraser, _access, _notifier) = (eraser, access, notifier);

    public async Task<Unit> HandleAsync(DeleteProjectCommand command, CancellationToken cancellationToken)
    {
        // Awaited before anything else, so if the check throws, nothing is erased and no event is
        // sent.
        await _access.EnsureCanAccessAsync(command.ProjectId, cancellationToken);
        await _eraser.EraseAsync(command.ProjectId, cancellationToken);
        // Sent only after the erase has completed, so clients are never told of a deletion that
        // then failed.
        await _notifier.PublishAsync(command.ProjectId, "projectDeleted", cancellationToken);
        return Unit.Value;
    }
}
