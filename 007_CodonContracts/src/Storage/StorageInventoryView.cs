/*
 * Snapshot of control-plane and worker storage, with separate free-percent warning and critical
 * thresholds for each.
 */
namespace Codon.Contracts.Storage;

public sealed record StorageInventoryView(
    StorageTargetView ControlPlane,
    IReadOnlyList<StorageTargetView> Workers,
    int WarningFreePercent,
    int CriticalFreePercent,
    int WorkerWarningFreePercent,
    int WorkerCriticalFreePercent);
