/*
 * Names where storage is reclaimed: the control plane, or one worker by node id.
 */
namespace Codon.Contracts.Storage;

public sealed record ReclaimStorageTarget(string Kind, string? WorkerNodeId)
{
    public static ReclaimStorageTarget ControlPlane() => new("control-plane", null);

    public static ReclaimStorageTarget Worker(string workerNodeId) => new("worker", workerNodeId);

    /// <summary>
    /// Gives null for an unknown kind, or for a worker whose id is blank or does not parse as a
    /// Guid.
    /// </summary>
    public static ReclaimStorageTarget? Parse(string kind, string? workerNodeId) => kind switch
    {
        "control-plane" => ControlPlane(),
        "worker" when
            !string.IsNullOrWhiteSpace(workerNodeId) &&
            Guid.TryParse(workerNodeId, out _) => Worker(workerNodeId),
        _ => null
    };
}
