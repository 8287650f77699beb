/*
 * Gathers a byte count for each of five storage categories on the host and caches the list.
 * SampleAsync checks the cache age under a lock and, when the sample is stale, calls BuildAsync
 * without holding that lock. BuildAsync runs docker images, docker builder du, and docker ps
 * followed by docker inspect, then sums the GUID-named workspace directories. A category whose
 * docker command fails reports zero rather than failing the whole sample. The new list and its
 * timestamp are stored together under the same lock.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Codon.Worker;

/// <summary>
/// Reports how much the box's container storage holds, by category. Sizing Docker's store
/// means walking image and layer metadata, and <c>docker builder du</c> reads the whole
/// cache, so the figures are cached for five minutes.
/// </summary>
public sealed partial class StorageInventorySampler(IDockerRunner docker, IOptions<WorkerOptions> options,
    ILogger<StorageInventorySampler> logger)
{
    private static readonly TimeSpan Refresh = TimeSpan.FromMinutes(5);

    private readonly object _gate = new();
    /// <summary>
    /// MinValue makes the first call's sample age exceed Refresh, so the first SampleAsync call
    /// always builds a sample.
    /// </summary>
    private DateTime _sampledUtc = DateTime.MinValue;
    private IReadOnlyList<StorageCategoryEntry> _categories = [];

    /// <summary>Refreshes the sample when it is older than the refresh interval; otherwise
    /// returns the cached figures. A failed run keeps the previous sample and logs.</summary>
    public async Task<IReadOnlyList<StorageCategoryEntry>> SampleAsync(CancellationToken cancellationToken)
    {
        lock (_gate)
        {
            if (DateTime.UtcNow - _sampledUtc < Refresh)
            {
                return _categories;
            }
        }

        // The lock is released before the docker calls so readers of a fresh sample never wait on
        // them; two callers that both find a stale sample may each build one, and the later store
        // wins.
        IReadOnlyList<StorageCategoryEntry> sample;
        try
        {
            sample = await BuildAsync(cancellationToken);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            LogSampleFailed(exception);
            return _categories;
        }

        lock (_gate)
        {
            _sampledUtc = DateTime.UtcNow;
            _categories = sample;
            return sample;
        }
    }

    private async Task<IReadOnlyList<StorageCategoryEntry>> BuildAsync(CancellationToken cancellationToken)
    {
        long codonImages = 0;
        long otherImages = 0;
        var images = await docker.RunAsync(["images", "--format", "{{.Repository}}|{{.Tag}}|{{.Size}}|{{.CreatedAt}}"],
            cancellationToken);
        if (images.Ok)
        {
            foreach (var line in images.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var fields = line.Split('|');
                // Rows with fewer than three fields have no size column and are skipped.
                if (fields.Length < 3)
                {
                    continue;
                }

                var bytes = Reclamation.ParseDockerSize(fields[2]);
                if (fields[0].StartsWith("codon-", StringComparison.Ordinal))
                {
                    codonImages += bytes;
                }
                else
                {
                    otherImages += bytes;
                }
            }
        }

        long buildCache = 0;
        var builder = await docker.RunAsync(["builder", "du", "--format", "{{.Total}}"], cancellationToken);
        if (builder.Ok)
        {
            // The format template yields one total for the whole build cache, parsed as a single
            // size.
            buildCache = Reclamation.ParseDockerSize(builder.Output);
        }

        return
        [
            new StorageCategoryEntry("codon-images", codonImages),
            new StorageCategoryEntry("other-images", otherImages),
            new StorageCategoryEntry("build-cache", buildCache),
            new StorageCategoryEntry("container-logs", await JobContainerLogBytesAsync(cancellationToken)),
            new StorageCategoryEntry("workspaces", WorkspaceBytes()),
        ];
    }

    private async Task<long> JobContainerLogBytesAsync(CancellationToken cancellationToken)
    {
        var listed = await docker.RunAsync(["ps", "-a", "--filter", "name=codon-job-", "--format", "{{.ID}}"],
            cancellationToken);
        if (!listed.Ok)
        {
            return 0;
        }

        var ids = Reclamation.ContainerIds(listed.Output);
        // Returning here keeps docker inspect from being run with no container arguments.
        if (ids.Count == 0)
        {
            return 0;
        }

        var info = await docker.RunAsync(["inspect", "--format", "{{.LogPath}}", .. ids], cancellationToken);
        if (!info.Ok)
        {
            return 0;
        }

        return info.Output
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Sum(path =>
            {
                try
                {
                    // A log file removed after inspect throws FileNotFoundException, which is an
                    // IOException, so it counts as zero bytes.
                    return new FileInfo(path).Length;
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    return 0L;
                }
            });
    }

    private long WorkspaceBytes()
    {
        // GetFullPath resolves a relative WorkspaceRoot against the process's current directory.
        var root = Path.GetFullPath(options.Value.WorkspaceRoot);
        if (!Directory.Exists(root))
        {
            return 0;
        }

        // Only GUID-named directories are workspaces.
        return Directory.EnumerateDirectories(root)
            .Where(path => Guid.TryParse(Path.GetFileName(path), out _))
            .Sum(path => DirectoryUsage.Bytes(path));
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Storage inventory sample failed; the last sample is kept.")]
    private partial void LogSampleFailed(Exception exception);
}
