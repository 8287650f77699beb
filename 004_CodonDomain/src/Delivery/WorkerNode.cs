using Codon.Domain.Common;

namespace Codon.Domain.Delivery;

/// <summary>
/// A worker enrolled through exactly one path. A shared-token worker has only TokenId. A
/// device-token worker has DeviceTokenId and OwnerExternalId. Create is private, so Register and
/// RegisterDevice are the only ways to build one.
/// </summary>
public sealed class WorkerNode : AggregateRoot<WorkerNodeId>
{
    private List<string> _labels = [];

    /// <summary>
    /// Construction goes through Register or RegisterDevice, so the guards on name and capacity
    /// always run.
    /// </summary>
    private WorkerNode()
    {
    }

    /// <summary>
    /// The token the worker presents, for shared-token workers. Absent for workers that
    /// enrol with their own device token.
    /// </summary>
    public WorkerTokenId? TokenId { get; private init; }

    /// <summary>
    /// The device token the worker presents, for workers that enrol on their own behalf.
    /// Absent for shared-token workers.
    /// </summary>
    public DeviceTokenId? DeviceTokenId { get; private init; }

    /// <summary>
    /// The external identity that owns this device-token worker. It is always the token's
    /// own identity — recorded here so the device-token authentication path does not have
    /// to resolve the token just to learn who the worker belongs to. Absent for
    /// shared-token workers.
    /// </summary>
    public string? OwnerExternalId { get; private init; }

    public string Name { get; private set; } = null!;
    public IReadOnlyList<string> Labels => _labels;
    public int Capacity { get; private set; }
    public WorkerStatus Status { get; private set; }

    /// <summary>
    /// When the worker last reported in. The connection of the worker holds the
    /// worker Online; this timestamp records the most recent contact.
    /// </summary>
    public DateTimeOffset LastHeartbeatAt { get; private set; }

    public DateTimeOffset CreatedAt { get; private init; }

    /// <summary>
    /// What the worker can run and how. Absent for a worker that is connected but has
    /// not introduced itself yet.
    /// </summary>
    public WorkerCapabilities? Capabilities { get; private set; }

    /// <summary>
    /// True for a worker being drained — deliberately emptied ahead of host maintenance. It
    /// keeps its connection and its place in the roster, but takes no further work. Draining
    /// is a property of the worker, not of a connection: it survives a reconnect, and it is
    /// why an Online but idle worker can show as Busy or Blocked.
    /// </summary>
    public bool Draining { get; private set; }

    /// <summary>
    /// Free and total bytes for the filesystem backing the worker's Docker root
    /// (<c>Docker.RootDir</c>) — container layers and volumes. Absent until the worker
    /// has reported it. A total of zero, or an omitted value, means the worker
    /// could not measure and the node keeps its previous reading.
    /// </summary>
    public long? DockerFreeBytes { get; private set; }
    public long? DockerTotalBytes { get; private set; }

    /// <summary>
    /// Free and total bytes for the filesystem backing the worker root — code, checkouts
    /// and command output logs.
    /// </summary>
    public long? WorkspaceFreeBytes { get; private set; }
    public long? WorkspaceTotalBytes { get; private set; }

    /// <summary>
    /// Named use categories on that filesystem. The worker owns the policy for each kind
    /// of storage; the hub displays and sums what it reports.
    /// </summary>
    public IReadOnlyList<WorkerStorageCategory> Storage { get; private set; } = [];

    public static WorkerNode Register(
        WorkerTokenId tokenId,
        string name,
        IEnumerable<string> labels,
        int capacity,
        WorkerCapabilities capabilities) =>
        Create(name, labels, capacity, tokenId: tokenId, capabilities: capabilities);

    /// <summary>
    /// Enrols a worker that authenticates with its own device token. Unlike a shared
    /// worker token — which is all-or-nothing across the project, with no user behind
    /// it — the device token carries one identity, so a device-token worker is confined
    /// to projects that identity belongs to and its usage can be attributed to it.
    /// </summary>
    public static WorkerNode RegisterDevice(
        DeviceTokenId deviceTokenId,
        string ownerExternalId,
        string name,
        IEnumerable<string> labels,
        int capacity,
        WorkerCapabilities capabilities) =>
        Create(
            name,
            labels,
            capacity,
            deviceTokenId: deviceTokenId,
            ownerExternalId: Guard.NotBlank(ownerExternalId, nameof(ownerExternalId)),
            capabilities: capabilities);

    /// <summary>
    /// Name is trimmed, and capacity must be at least 1. Labels are copied without checks, so empty
    /// and duplicate labels are kept. A new node starts Online and not draining, with its first
    /// heartbeat at creation time.
    /// </summary>
    private static WorkerNode Create(
        string name,
        IEnumerable<string> labels,
        int capacity,
        WorkerTokenId? tokenId = null,
        DeviceTokenId? deviceTokenId = null,
        string? ownerExternalId = null,
        WorkerCapabilities? capabilities = null) =>
        new()
        {
            Id = WorkerNodeId.New(),
            TokenId = tokenId,
            DeviceTokenId = deviceTokenId,
            OwnerExternalId = ownerExternalId,
            Name = Guard.NotBlank(name, nameof(name)),
            _labels = [.. labels],
            Capacity = Guard.Positive(capacity, nameof(capacity)),
            Status = WorkerStatus.Online,
            LastHeartbeatAt = DateTimeOffset.UtcNow,
            CreatedAt = DateTimeOffset.UtcNow,
            Capabilities = capabilities,
        };

    /// <summary>
    /// A returning worker re-establishes itself. State recorded on the node — drain
    /// state in particular — is left untouched.
    /// </summary>
    public void Reconnect(string name, IEnumerable<string> labels, int capacity, WorkerCapabilities capabilities)
    {
        // Each guard throws DomainException. Name is assigned before capacity is checked, so a bad
        // capacity throws after the name has already changed.
        Name = Guard.NotBlank(name, nameof(name));
        Capacity = Guard.Positive(capacity, nameof(capacity));
        _labels = [.. labels];
        // A null value keeps the last known capabilities rather than clearing them.
        if (capabilities is not null)
        {
            Capabilities = capabilities;
        }
        // Draining is deliberately not touched here, so a drain survives a reconnect.
        Status = WorkerStatus.Online;
        LastHeartbeatAt = DateTimeOffset.UtcNow;
    }

    public void Heartbeat(long? dockerFreeBytes, long? dockerTotalBytes, long? workspaceFreeBytes, long? workspaceTotalBytes, IReadOnlyList<WorkerStorageCategory>? storage = null)
    {
        LastHeartbeatAt = DateTimeOffset.UtcNow;
        // Only Offline is lifted. Any other status is left as it is.
        if (Status == WorkerStatus.Offline)
        {
            Status = WorkerStatus.Online;
        }

        // The `is > 0` test is false for null, zero and negative totals, so an unmeasured report
        // keeps the previous reading. Free and total are replaced together so that a free figure
        // is always paired with its own total. A null free value with a positive total clears the
        // free reading.
        if (dockerTotalBytes is > 0)
        {
            DockerFreeBytes = dockerFreeBytes;
            DockerTotalBytes = dockerTotalBytes;
        }

        if (workspaceTotalBytes is > 0)
        {
            WorkspaceFreeBytes = workspaceFreeBytes;
            WorkspaceTotalBytes = workspaceTotalBytes;
        }

        // A null or empty list keeps the previous categories. Otherwise the list is copied, so the
        // caller's list cannot change the node afterwards.
        if (storage is { Count: > 0 })
        {
            Storage = [.. storage];
        }
    }

    /// <summary>
    /// LastHeartbeatAt and Draining are kept, so a later heartbeat restores Online with the drain
    /// still in place.
    /// </summary>
    public void MarkOffline() => Status = WorkerStatus.Offline;

    /// <summary>
    /// Drain and Undrain are idempotent and never change Status.
    /// </summary>
    public void Drain() => Draining = true;

    public void Undrain() => Draining = false;
}

/// <summary>
/// One named use category on the filesystem backing a worker root.
/// </summary>
public sealed record WorkerStorageCategory(string Name, long Bytes);

/// <summary>
/// The per-scope result a worker reports. BytesReclaimed is not validated here.
/// </summary>
public sealed record WorkerReclaimScopeOutcome(
    string Scope,
    WorkerReclaimScopeState State,
    long BytesReclaimed,
    string? Detail);

/// <summary>
/// The durable state of one storage reclaim requested through the hub. The hub asks connected
/// workers to remove their own selected scopes, persists each scope's reported result, and
/// keeps the request in Pending until a worker reports a terminal aggregate.
/// </summary>
public sealed class WorkerStorageReclaim
{
    private WorkerStorageReclaim()
    {
    }

    /// <summary>
    /// The client-supplied id is also the command-result correlation id, so the browser can
    /// follow the request before the aggregate exists.
    /// </summary>
    public Guid Id { get; private init; }

    public WorkerNodeId WorkerNodeId { get; private init; }
    public IReadOnlyList<string> Scopes { get; private init; } = [];
    public string RequestedByExternalId { get; private init; } = null!;
    public WorkerReclaimStatus Status { get; private set; }
    public long BytesReclaimed { get; private set; }
    public IReadOnlyList<WorkerReclaimScopeOutcome> Outcomes { get; private set; } = [];
    public string? Message { get; private set; }
    public DateTimeOffset RequestedAtUtc { get; private init; }
    public DateTimeOffset? CompletedAtUtc { get; private set; }

    /// <summary>
    /// The id is taken as given rather than generated. The requester is not checked for blank.
    /// CompletedAtUtc stays null until an outcome is set.
    /// </summary>
    public static WorkerStorageReclaim Start(Guid id, WorkerNodeId workerNodeId, string requestedByExternalId, IEnumerable<string> scopes) =>
        new()
        {
            Id = id,
            WorkerNodeId = workerNodeId,
            RequestedByExternalId = requestedByExternalId,
            Scopes = [.. scopes],
            Status = WorkerReclaimStatus.Pending,
            RequestedAtUtc = DateTimeOffset.UtcNow,
        };

    /// <summary>
    /// Both failure marks record zero bytes and no scope outcomes.
    /// </summary>
    public void MarkNotConnected() =>
        SetOutcome(
            WorkerReclaimStatus.NotConnected,
            0,
            [],
            "worker is not connected");

    public void MarkTimedOut() =>
        SetOutcome(
            WorkerReclaimStatus.TimedOut,
            0,
            [],
            "the worker did not answer in time");

    public void MarkCompleted(long bytesReclaimed, IEnumerable<WorkerReclaimScopeOutcome> outcomes, string message)
    {
        // The outcomes are materialised once because they are enumerated twice below.
        var resolved = outcomes.ToList();
        // All() is true on an empty list, so a report with no outcomes becomes Refused. The mixed
        // list [Refused, Failed] is neither all-refused nor all-failed, so it counts as Completed.
        var refused = resolved.All(outcome => outcome.State == WorkerReclaimScopeState.Refused);
        // The !refused term makes Refused win when both conditions would hold, which happens for
        // an empty list.
        var failed = !refused && resolved.All(outcome => outcome.State == WorkerReclaimScopeState.Failed);
        var status = refused
            ? WorkerReclaimStatus.Refused
            : failed
                ? WorkerReclaimStatus.Failed
                : WorkerReclaimStatus.Completed;
        SetOutcome(status, bytesReclaimed, resolved, message);
    }

    /// <summary>
    /// Nothing checks the current status, so a later call replaces an earlier result along with
    /// CompletedAtUtc.
    /// </summary>
    private void SetOutcome(
        WorkerReclaimStatus status,
        long bytesReclaimed,
        IReadOnlyList<WorkerReclaimScopeOutcome> outcomes,
        string message)
    {
        Status = status;
        BytesReclaimed = bytesReclaimed;
        Outcomes = outcomes;
        Message = message;
        CompletedAtUtc = DateTimeOffset.UtcNow;
    }
}
