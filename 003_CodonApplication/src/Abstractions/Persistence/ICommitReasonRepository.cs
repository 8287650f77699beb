using Codon.Domain.Common;
using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Persistence port for <see cref="CommitReason"/> rows.
/// </summary>
public interface ICommitReasonRepository
{
    /// <summary>
    /// Replaces every persisted <see cref="CommitReason"/> row for
    /// <paramref name="projectId"/>/<paramref name="commitSha"/> with
    /// <paramref name="reasons"/>.
    /// </summary>
    Task ReplaceForCommitAsync(
        ProjectId projectId,
        string commitSha,
        IReadOnlyList<CommitReason> reasons,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Every persisted <see cref="CommitReason"/> for <paramref name="projectId"/>'s
    /// <paramref name="path"/> — see <see cref="ReplaceForCommitAsync"/> for how rows get there.
    /// </summary>
    Task<IReadOnlyList<CommitReason>> ListForPathAsync(
        ProjectId projectId,
        string path,
        CancellationToken cancellationToken = default);
}
