namespace Codon.Application.Abstractions.Persistence;

public interface INotificationAcknowledgementRepository
{
    /// <summary>
    /// Keyed by notification family; each value is when the user last cleared that family.
    /// </summary>
    Task<IReadOnlyDictionary<string, DateTimeOffset>> ListForUserAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Every family named is stamped with the same clearedAt.
    /// </summary>
    Task AcknowledgeAsync(string userId, IEnumerable<string> families, DateTimeOffset clearedAt, CancellationToken cancellationToken = default);

    /// <summary>Keeps only the user's most-cleared families, dropping the stalest past <paramref name="keep"/>.</summary>
    Task PruneAsync(string userId, int keep, CancellationToken cancellationToken = default);
}
