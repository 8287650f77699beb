using Codon.Application.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>
/// Enforces the telemetry age / per-project cap / database caps with bulk deletes by filter
/// (projection-shaped queries, no concurrency tokens), rather than loading each stale report row
/// and its up-to-256 KB payload entity by entity. Retention's call site is the only caller, so
/// raw SQL is the right shape here; the budget arithmetic lives in
/// TelemetryBudgetAdjuster.
/// </summary>
public interface ITelemetryRetentionRepository
{
    /// <summary>
    /// Applies every retention step. Order matters: the age pass runs first so expired rows never
    /// inflate the per-project counts, and the byte-budget pass runs last so the row reclaim it
    /// records (<see cref="Domain.Storage.RetentionReclaim"/>) attributes exactly the rows the
    /// earlier passes left behind.
    /// </summary>
    /// <remarks>The resident cache is budget-counted but not swept here — the daily job is
    /// off-schedule process cleanup (orphans, abandoned PRs), and tar entries carry no instance
    /// timestamp; LRU eviction under pressure and the low-watermark trigger cover it.</remarks>
    Task EnforceAsync(TelemetryOptions policy, CancellationToken cancellationToken = default);
}
