namespace Codon.Worker;

/// <summary>
/// The thread-safe record of the Docker resources a worker currently holds: the jobs it is running
/// and the work-state images it has pulled. Guarded by a single lock; use from concurrently
/// running jobs.
/// </summary>
public sealed class ResourceLedger
{
    private readonly object _gate = new();
    private readonly HashSet<string> _jobs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _images = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Records that a job's container is running.</summary>
    /// <param name="jobId">The job identifier.</param>
    public void TrackJob(string jobId)
    {
        lock (_gate) _jobs.Add(jobId);
    }

    /// <summary>Removes a job from the ledger once its container has been removed.</summary>
    /// <param name="jobId">The job identifier.</param>
    public void UntrackJob(string jobId)
    {
        lock (_gate) _jobs.Remove(jobId);
    }

    /// <summary>Returns whether a job is currently tracked as running.</summary>
    /// <param name="jobId">The job identifier.</param>
    public bool IsJobTracked(string jobId)
    {
        lock (_gate) return _jobs.Contains(jobId);
    }

    /// <summary>Returns a snapshot of the jobs currently tracked as running.</summary>
    public IReadOnlySet<string> TrackedJobs()
    {
        lock (_gate) return new HashSet<string>(_jobs, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Records a work-state image that was just pulled.</summary>
    /// <param name="tag">The image tag.</param>
    public void TrackImage(string tag)
    {
        lock (_gate) _images.TryAdd(tag, DateTimeOffset.UtcNow);
    }

    /// <summary>Refreshes a tracked image's last-use timestamp to now.</summary>
    /// <param name="tag">The image tag.</param>
    public void TouchImage(string tag)
    {
        lock (_gate) if (_images.ContainsKey(tag)) _images[tag] = DateTimeOffset.UtcNow;
    }

    /// <summary>Removes an image from the ledger once it has been deleted.</summary>
    /// <param name="tag">The image tag.</param>
    public void RemoveImage(string tag)
    {
        lock (_gate) _images.Remove(tag);
    }

    /// <summary>Returns a snapshot of the tracked images and when each was last used.</summary>
    public IReadOnlyList<TrackedImage> TrackedImages()
    {
        lock (_gate)
            return _images.Select(entry => new TrackedImage(entry.Key, entry.Value)).ToList();
    }

    /// <summary>Returns when an image was last used, or <see langword="null"/> when it is not tracked.</summary>
    /// <param name="tag">The image tag.</param>
    public DateTimeOffset? LastUsedUtc(string tag)
    {
        lock (_gate)
            return _images.TryGetValue(tag, out var used) ? used : null;
    }
}
