using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

public interface INotificationRepository
{
    /// <summary>Per-project retention — enough to span a weekend so Monday still has the week. The
    /// persisting caller runs the prune; nothing else reads this bound.</summary>
    public const int PerProjectCap = 50;

    /// <summary>
    /// Only records the notification. Pruning to PerProjectCap is a separate step for the
    /// persisting caller, so skipping it lets a project grow past 50.
    /// </summary>
    Task RecordAsync(Notification notification, CancellationToken cancellationToken = default);

    /// <summary>The most recent notifications across the projects, newest first — the union of the
    /// caller's projects, ordered and capped in the database. Each project keeps the straight-line
    /// window its raise caps already bound it to.</summary>
    Task<IReadOnlyList<Notification>> RecentAsync(IEnumerable<ProjectId> projectIds, int take, CancellationToken cancellationToken = default);
}
