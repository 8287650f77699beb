using Codon.Contracts.Projects;

namespace Codon.Application.Notifications;

public interface INotificationFeed
{
    /// <summary>
    /// Acknowledgements may name only families from ClearableFamiliesAsync, never any key a client
    /// sends.
    /// </summary>
    Task<IReadOnlyList<AppNotification>> VisibleAsync(CancellationToken cancellationToken = default);

    /// <summary>The families the signed-in engineer could see cleared — the set of feed keys an
    /// acknowledgement may name, so a client cannot forge one it never saw.</summary>
    Task<IReadOnlyCollection<string>> ClearableFamiliesAsync(CancellationToken cancellationToken = default);
}
