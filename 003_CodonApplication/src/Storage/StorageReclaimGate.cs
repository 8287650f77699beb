using System.Collections.Concurrent;

namespace Codon.Application.Storage;

/// <summary>
/// Process-wide guard over in-flight reclaims, one entry per target
/// (the worker id as text, or "control-plane" for the host): two
/// overlapping runs on one target would mix their scopes and attribute one
/// run's reply to the other, hence at most one in flight per target.
/// </summary>
public sealed class StorageReclaimGate
{
    private readonly ConcurrentDictionary<string, byte> _inProgress = new();

    /// <summary>
    /// TryAdd is atomic, so of two concurrent callers for one target exactly one gets true. The
    /// byte value is unused; only the key matters.
    /// </summary>
    public bool TryBegin(string targetId) => _inProgress.TryAdd(targetId, 0);

    public void End(string targetId) => _inProgress.TryRemove(targetId, out _);

    /// <summary>
    /// This is a snapshot and may change as soon as it returns.
    /// </summary>
    public bool IsReclaiming(string targetId) => _inProgress.ContainsKey(targetId);
}
