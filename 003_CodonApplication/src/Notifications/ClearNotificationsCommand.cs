using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Application.Realtime;
using Codon.Contracts.Projects;
using Codon.Domain.Common;

namespace Codon.Application.Notifications;

/// <summary>
/// Clears the signed-in user's notification families — exactly the cumulative
/// recency watermark the shell's "Clear Notifications" action raises
/// (GitHub-notifications "mark all as read"). The signed-in user only: a
/// watermark is per subscriber.
/// </summary>
public sealed record ClearNotificationsCommand(IReadOnlyCollection<string> Families) : ICommand<Unit>;

/// <summary>
/// Acknowledges the listed families for the signed-in user, stores the result, caps the user's
/// watermark rows and then tells realtime clients.
/// </summary>
public sealed class ClearNotificationsCommandHandler : ICommandHandler<ClearNotificationsCommand, Unit>
{
    /// <summary>The most watermark rows one user may hold.</summary>
    public const int MaxWatermarksPerUser = 500;

    private readonly INotificationAcknowledgementRepository _acks;
    private readonly IUnitOfWork _unitOfWork;
    private readonly ICurrentUser _currentUser;
    private readonly IRealtimeNotifier _notifier;
    private readonly INotificationFeed _feed;

    public ClearNotificationsCommandHandler(
        INotificationAcknowledgementRepository acks,
        IUnitOfWork unitOfWork,
        ICurrentUser currentUser,
        IRealtimeNotifier notifier,
        INotificationFeed feed)
    {
        _acks = acks;
        _unitOfWork = unitOfWork;
        _currentUser = currentUser;
        _notifier = notifier;
        _feed = feed;
    }

    public async Task<Unit> HandleAsync(ClearNotificationsCommand command, CancellationToken cancellationToken)
    {
        if (!_currentUser.IsAuthenticated)
        {
            throw new AccessDeniedException("Notifications can only be cleared by the signed-in user.");
        }

        // A blank family throws before anything is written. Duplicates are dropped so each family
        // is acknowledged once, and only families the feed offers as clearable are kept.
        var clearable = await _feed.ClearableFamiliesAsync(cancellationToken);
        var families = command.Families.Select(family => Guard.NotBlank(family, nameof(family))).Distinct().Where(clearable.Contains).ToList();
        // An empty request, or one naming no clearable family, reaches this (blanks have already
        // thrown); it saves nothing and publishes no event.
        if (families.Count == 0)
        {
            return Unit.Value;
        }

        // Every family in the request gets the same timestamp.
        await _acks.AcknowledgeAsync(_currentUser.ExternalId, families, DateTimeOffset.UtcNow, cancellationToken);
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        // Runs after the save, so the new watermarks are already stored when the cap is applied.
        await _acks.PruneAsync(_currentUser.ExternalId, MaxWatermarksPerUser, cancellationToken);
        // Published last, so clients are only told once the save has succeeded.
        await _notifier.PublishNotificationsClearedAsync(_currentUser.ExternalId, cancellationToken);
        return Unit.Value;
    }
}
