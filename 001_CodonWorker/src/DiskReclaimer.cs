using Microsoft.Extensions.Options;
using Tomlyn;
using Tomlyn.Model;

namespace Codon.Worker;

/// <summary>
/// Frees the Docker storage the worker itself left behind: its sandbox images (the repositories
/// named <c>codon-…</c>), orphaned job containers, and — where the installation allows host-wide
/// prunes — dangling images and the build cache. Every reclaim runs behind one gate, so two reclaim
/// requests never interleave. When each image was last used survives restarts in the worker's
/// tracked-image file, <c>tracked-images.toml</c> under the workspace root.
/// </summary>
public sealed class DiskReclaimer(IDockerRunner docker, ResourceLedger ledger, IOptions<WorkerOptions> options)
{
    private const string TrackedImagesFile = "tracked-images.toml";

    private readonly SemaphoreSlim _gate = new(1, 1);

    private string TrackedImagesPath => Path.Combine(options.Value.WorkspaceRoot, TrackedImagesFile);

    /// <summary>Runs one reclaim request behind the gate; the next request waits until it ends.</summary>
    public async Task<T> RunReclaimSerializedAsync<T>(Func<CancellationToken, Task<T>> reclaim, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await reclaim(cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>The tags the stale-images scope would remove now.</summary>
    public async Task<IEnumerable<string>> SelectManagedImageTagsAsync(CancellationToken cancellationToken) =>
        (await SelectImagesAsync(cancellationToken)).Select(image => image.Tag);

    /// <summary>
    /// Removes the sandbox images unused for longer than the retention, and then the oldest unused
    /// ones while together they exceed the size cap. An image docker refuses to remove (a container
    /// started on it meanwhile) is skipped and stays tracked.
    /// </summary>
    public async Task<long> ReclaimManagedImagesAsync(CancellationToken cancellationToken)
    {
        long bytes = 0;
        var removed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var image in await SelectImagesAsync(cancellationToken))
        {
            if ((await docker.RunAsync(["image", "rm", image.Tag], cancellationToken)).Ok)
            {
                ledger.RemoveImage(image.Tag);
                removed.Add(image.Tag);
                bytes += image.SizeBytes;
            }
        }

        SaveTrackedImages(LoadTrackedImages().Where(image => !removed.Contains(image.Tag)));
        return bytes;
    }

    public Task<long> ReclaimDanglingImagesAsync(CancellationToken cancellationToken) =>
        PruneAsync(["image", "prune", "-f"], cancellationToken);

    public Task<long> ReclaimBuildCacheAsync(CancellationToken cancellationToken) =>
        PruneAsync(["builder", "prune", "-f"], cancellationToken);

    /// <summary>
    /// Removes the job containers whose job the ledger no longer tracks and whose workspace lies
    /// under this worker's workspace root, so another worker's containers on the same host are left
    /// alone.
    /// </summary>
    public async Task<long> ReclaimOrphanContainersAsync(CancellationToken cancellationToken)
    {
        var listed = await docker.RunAsync(["ps", "-a", "--size", "--filter", "name=codon-job-", "--format", "{{.ID}}|{{.Names}}|{{.Size}}"], cancellationToken);
        if (!listed.Ok)
        {
            throw new InvalidOperationException("could not list job containers");
        }

        var candidates = new List<ContainerCandidate>();
        foreach (var fields in listed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split('|')))
        {
            if (fields.Length < 3 || !fields[1].StartsWith("codon-job-", StringComparison.Ordinal))
            {
                continue;
            }

            var mount = await docker.RunAsync(["inspect", "--format", "{{range .Mounts}}{{if eq .Destination \"/workspace\"}}{{.Source}}{{end}}{{end}}", fields[0]], cancellationToken);
            candidates.Add(new ContainerCandidate(fields[0], fields[1], fields[1]["codon-job-".Length..], Reclamation.ParseDockerSize(fields[2]),
                mount.Ok ? mount.Output.Trim() : string.Empty));
        }

        long bytes = 0;
        foreach (var container in Reclamation.SelectOrphanContainers(ledger.TrackedJobs(), candidates, options.Value.WorkspaceRoot))
        {
            if ((await docker.RunAsync(["rm", "-f", container.Id], cancellationToken)).Ok)
            {
                bytes += container.SizeBytes;
            }
        }

        return bytes;
    }

    private async Task<long> PruneAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        var prune = await docker.RunAsync(arguments, cancellationToken);
        return prune.Ok ? Reclamation.ParseReclaimedSpace(prune.Output) : throw new InvalidOperationException(prune.Output);
    }

    /// <summary>
    /// The worker's images present in docker, each last used when the ledger or the tracked-image
    /// file last saw it (the later of the two), or when it was created if neither did. The file is
    /// rewritten with exactly these images, so the ledger's entries outlive the process.
    /// </summary>
    private async Task<IReadOnlyList<ManagedImage>> SelectImagesAsync(CancellationToken cancellationToken)
    {
        var listed = await docker.RunAsync(["images", "--format", "{{.Repository}}:{{.Tag}}|{{.Size}}|{{.CreatedAt}}"], cancellationToken);
        var containers = await docker.RunAsync(["ps", "-a", "--format", "{{.Image}}"], cancellationToken);
        if (!listed.Ok || !containers.Ok)
        {
            throw new InvalidOperationException("could not list images and containers");
        }

        var inUse = containers.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Sandbox.TagReference).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var lastUsed = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        foreach (var tracked in LoadTrackedImages().Concat(ledger.TrackedImages()))
        {
            lastUsed[tracked.Tag] = lastUsed.TryGetValue(tracked.Tag, out var seen) && seen > tracked.LastUsedUtc ? seen : tracked.LastUsedUtc;
        }

        var images = new List<ManagedImage>();
        foreach (var fields in listed.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(line => line.Split('|')))
        {
            if (fields.Length < 3 || !fields[0].StartsWith("codon-", StringComparison.Ordinal) || fields[0].EndsWith(":<none>", StringComparison.Ordinal))
            {
                continue;
            }

            images.Add(new ManagedImage(fields[0], Reclamation.ParseDockerSize(fields[1]),
                lastUsed.TryGetValue(fields[0], out var used) ? used : Reclamation.ParseDockerCreatedAt(fields[2]), inUse.Contains(fields[0])));
        }

        SaveTrackedImages(images.Select(image => new TrackedImage(image.Tag, image.LastUsedUtc)));
        var now = DateTimeOffset.UtcNow;
        return [.. Reclamation.SelectStaleImages(images, now, options.Value.ImageRetention)
            .Concat(Reclamation.SelectOversizedImages(images, options.Value.MaxImageBytes))
            .DistinctBy(image => image.Tag)];
    }

    /// <summary>The file's <c>[[image]]</c> tables; none when the file is missing.</summary>
    private List<TrackedImage> LoadTrackedImages()
    {
        if (!File.Exists(TrackedImagesPath))
        {
            return [];
        }

        var model = Toml.ToModel(File.ReadAllText(TrackedImagesPath));
        return model.TryGetValue("image", out var value) && value is TomlTableArray entries
            ? [.. entries.Where(entry => entry["tag"] is string && entry["last_used"] is TomlDateTime)
                .Select(entry => new TrackedImage((string)entry["tag"], ((TomlDateTime)entry["last_used"]).DateTime))]
            : [];
    }

    private void SaveTrackedImages(IEnumerable<TrackedImage> images)
    {
        var entries = new TomlTableArray();
        foreach (var image in images)
        {
            entries.Add(new TomlTable { ["tag"] = image.Tag, ["last_used"] = new TomlDateTime(image.LastUsedUtc.ToUniversalTime(), 0, TomlDateTimeKind.OffsetDateTimeByZ) });
        }

        Directory.CreateDirectory(options.Value.WorkspaceRoot);
        File.WriteAllText(TrackedImagesPath, Toml.FromModel(new TomlTable { ["image"] = entries }));
    }
}
