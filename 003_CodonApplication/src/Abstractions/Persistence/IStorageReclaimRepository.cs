using Codon.Domain.Storage;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Persistence for <see cref="StorageReclaim"/> — appended once per storage-sweep step, and
/// read back for the settings storage panel's recent-reclaims list.</summary>
public interface IStorageReclaimRepository
{
    /// <summary>The most recent reclaim steps (newest first) — the settings storage panel's recent
    /// list — capped at <paramref name="limit"/>.</summary>
    Task<IReadOnlyList<StorageReclaim>> ListAsync(int limit, CancellationToken cancellationToken = default);

    /// <summary>
    /// Append-only: one record per storage-sweep step, read back newest first and capped by
    /// ListAsync's limit.
    /// </summary>
    void Add(StorageReclaim reclaim);
}
