/*
 * Replaces the signed-in user's whole set of muted notification kinds with the requested list.
 * Anonymous callers are rejected, every kind is checked before anything is written, and then the
 * distinct list goes to the repository and is committed through the unit of work.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Contracts.Projects;
using Codon.Domain.Common;

namespace Codon.Application.Notifications;

/// <summary>
/// Replaces the kinds the signed-in user has muted. Empty clears every mute.
/// </summary>
public sealed record SetMutedKindsCommand(IReadOnlyCollection<string> Kinds) : ICommand<Unit>;

public sealed class SetMutedKindsCommandHandler : ICommandHandler<SetMutedKindsCommand, Unit>
{
    private readonly INotificationMutedKindRepository _mutedKinds;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUser _currentUser;

    public SetMutedKindsCommandHandler(
        INotificationMutedKindRepository mutedKinds,
        IUnitOfWork unitOfWork,
        ICurrentUser currentUser)
    {
        _mutedKinds = mutedKinds;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
    }

    public async Task<Unit> HandleAsync(SetMutedKindsCommand command, CancellationToken cancellationToken)
    {
        if (!_currentUser.IsAuthenticated)
        {
            throw new AccessDeniedException("Notification kinds can only be muted by the signed-in user.");
        }

        // Blank entries throw at once; duplicates collapse, so a request of "build" twice passes a
        // single "build" on.
        var kinds = command.Kinds.Select(kind => Guard.NotBlank(kind, nameof(kind))).Distinct().ToList();
        foreach (var kind in kinds)
        {
            // One unknown kind fails the whole request, so a list with a single bad entry mutes
            // nothing.
            if (!AppNotificationKind.All.Contains(kind))
            {
                throw new DomainException($"Unknown notification kind: {kind}.");
            }
        }

        await _mutedKinds.SetForUserAsync(_currentUser.ExternalId, kinds, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        return Unit.Value;
    }
}
