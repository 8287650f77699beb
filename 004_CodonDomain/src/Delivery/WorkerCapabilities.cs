namespace Codon.Domain.Delivery;

/// <summary>
/// What one remote operating-system instance (spec section 27) can be asked to do: which execution
/// backends it advertises, and the platform each one would run jobs on there. Exactly one of the two
/// can differ across a project's registered instances (Linux machines advertise Docker only, Windows
/// machines native only), but an instance is free to advertise both if it really can do both.
/// </summary>
public sealed record WorkerCapabilities
{
    private const int MaxPlatformLength = 20;

    /// <summary>
    /// The constructor does no checking; TryParse is where the platform and backend names are
    /// validated.
    /// </summary>
    public WorkerCapabilities(IReadOnlySet<WorkerExecutionBackend> backends, string platform, bool containerFeatures)
    {
        Backends = backends;
        Platform = platform;
        ContainerFeatures = containerFeatures;
    }

    public IReadOnlySet<WorkerExecutionBackend> Backends { get; }

    public string Platform { get; }

    public bool ContainerFeatures { get; }

    /// <summary>
    /// Written by hand because a record's generated equality would compare the Backends sets by
    /// reference. SetEquals compares their contents regardless of order.
    /// </summary>
    public bool Equals(WorkerCapabilities? other) =>
        other is not null
        && Platform == other.Platform
        && ContainerFeatures == other.ContainerFeatures
        && Backends.SetEquals(other.Backends);

    /// <summary>
    /// Must agree with Equals. Backends are hashed in ascending numeric order, so two sets with the
    /// same members added in a different order hash alike.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(Platform);
        hash.Add(ContainerFeatures);
        foreach (var value in Backends.Select(backend => (int)backend).OrderBy(value => value))
            hash.Add(value);
        return hash.ToHashCode();
    }

    /// <summary>
    /// Parses the raw strings a worker instance sends (spec 27). Returns <c>null</c> for a malformed
    /// platform — missing, empty, oversized, or containing a <c>|</c> or <c>,</c> separator — so
    /// registration can reject it. Backend names this version doesn't know are dropped.
    /// </summary>
    public static WorkerCapabilities? TryParse(IEnumerable<string> backends, string platform, bool containerFeatures)
    {
        var trimmedPlatform = platform?.Trim();
        // Example: " linux " is accepted as "linux", while "", a 21-character name, "a|b" and
        // "a,b" return null. The 20-character limit applies after trimming.
        if (trimmedPlatform is null or { Length: > MaxPlatformLength } or { Length: 0 }
            || trimmedPlatform.Contains('|') || trimmedPlatform.Contains(','))
        {
            return null;
        }

        // A null list counts as empty. Unknown names are dropped and duplicates merge, so an
        // instance advertising nothing known still parses, with an empty set.
        var parsed = (backends ?? [])
            .Select(ParseBackend)
            .Where(backend => backend is not null)
            .Cast<WorkerExecutionBackend>()
            .ToHashSet();

        return new WorkerCapabilities(parsed, trimmedPlatform, containerFeatures);
    }

    /// <summary>
    /// Maps one advertised backend name — exactly what appears inside a worker's
    /// <c>CODON_WORKER_BACKENDS</c> and the claim lease's <c>|</c>-joined backend list — onto this
    /// enum, case-insensitively (a worker instance may send any casing through its environment).
    /// </summary>
    public static WorkerExecutionBackend? ParseBackend(string name) =>
        name?.Trim().ToLowerInvariant() switch
        {
            "docker" => WorkerExecutionBackend.Docker,
            "native" => WorkerExecutionBackend.Native,
            _ => null,
        };
}
