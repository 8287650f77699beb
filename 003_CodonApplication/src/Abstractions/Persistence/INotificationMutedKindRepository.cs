namespace Codon.Application.Abstractions.Persistence;

public interface INotificationMutedKindRepository
{
    /// <summary>
    /// The user's muted kinds. An empty collection means nothing is muted.
    /// </summary>
    Task<IReadOnlyCollection<string>> ListForUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>Replaces the user's muted set with <paramref name="kinds"/>, atomically.</summary>
    Task SetForUserAsync(string userId, IReadOnlyCollection<string> kinds, CancellationToken cancellationToken = default);
}
