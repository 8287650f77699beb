using Codon.Domain.Common;

namespace Codon.Domain.Storage;

/// <summary>Where a reclaim runs: the control-plane host itself, or one worker.</summary>
public enum StorageTargetKind
{
    ControlPlane,
    Worker,
}

public enum StorageReclaimOutcome
{
    Pending,
    Succeeded,
    Refused,
    Failed,
    TimedOut,
    NotConnected,
}

/// <summary>
/// The audit record of one storage reclaim an operator asked for, on the control plane or on a
/// worker. It starts Pending and is settled once by one of the Mark methods.
/// </summary>
/// <remarks>Not the same as <see cref="Delivery.WorkerStorageReclaim"/>, which tracks a worker's
/// own per-scope report.</remarks>
public sealed class StorageReclaim
{
    private StorageReclaim()
    {
    }

    public Guid Id { get; private init; }
    public StorageTargetKind TargetKind { get; private init; }
    public string TargetName { get; private init; } = null!;

    /// <summary>The worker asked to reclaim; null for the control plane.</summary>
    public Guid? WorkerNodeId { get; private init; }

    public string ActorExternalId { get; private init; } = null!;
    public IReadOnlyList<string> Scopes { get; private init; } = [];
    public StorageReclaimOutcome Outcome { get; private set; }
    public long BytesReclaimed { get; private set; }
    public string Detail { get; private set; } = string.Empty;
    public DateTimeOffset RequestedAtUtc { get; private init; }
    public DateTimeOffset? CompletedAtUtc { get; private set; }

    /// <summary>The id is taken as given, so the caller can correlate the request with it.</summary>
    public static StorageReclaim Start(
        Guid id,
        StorageTargetKind targetKind,
        string targetName,
        Guid? workerNodeId,
        string actorExternalId,
        IReadOnlyList<string> scopes) =>
        new()
        {
            Id = id,
            TargetKind = targetKind,
            TargetName = Guard.NotBlank(targetName, nameof(targetName)),
            WorkerNodeId = workerNodeId,
            ActorExternalId = Guard.NotBlank(actorExternalId, nameof(actorExternalId)),
            Scopes = [.. scopes],
            Outcome = StorageReclaimOutcome.Pending,
            RequestedAtUtc = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// A reply in which every scope was skipped reclaimed nothing, so it counts as Refused; any
    /// other reply counts as Succeeded. Without a detail the flags say what happened.
    /// </summary>
    public void MarkCompleted(bool allSucceeded, bool allSkipped, long bytesReclaimed, string? detail) =>
        Settle(
            allSkipped ? StorageReclaimOutcome.Refused : StorageReclaimOutcome.Succeeded,
            bytesReclaimed,
            detail ?? (allSucceeded ? "every scope was reclaimed"
                : allSkipped ? "every scope was skipped"
                : "some scopes were not reclaimed"));

    public void MarkFailed(string detail) => Settle(StorageReclaimOutcome.Failed, 0, detail);

    public void MarkTimedOut(string detail) => Settle(StorageReclaimOutcome.TimedOut, 0, detail);

    public void MarkNotConnected(string detail) => Settle(StorageReclaimOutcome.NotConnected, 0, detail);

    /// <summary>Nothing checks the current outcome, so a later mark replaces an earlier one.</summary>
    private void Settle(StorageReclaimOutcome outcome, long bytesReclaimed, string detail)
    {
        Outcome = outcome;
        BytesReclaimed = bytesReclaimed;
        Detail = detail;
        CompletedAtUtc = DateTimeOffset.UtcNow;
    }
}
