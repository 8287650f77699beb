using System.Diagnostics.CodeAnalysis;
using Codon.Contracts.Delivery;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Codon.Worker;

/// <summary>
/// Carries out a delivery-planned reclaim request toward the projects'
/// low-watermark: each named scope is reclaimed and reported individually, and
/// one scope's failure never masks another. The worker enforces the
/// host-wide-prune gate and refuses scopes used by running containers; the
/// planner's refusals are advisory.
/// </summary>
public sealed partial class ReclaimExecutor
{
    private DiskReclaimer reclaimer;

    private IDockerRunner docker;

    private ResourceLedger ledger;

    private IOptions<WorkerOptions> options;

    private ILogger<ReclaimExecutor> logger;

    /// <summary>
    /// Why the host-wide image and build-cache prunes are off: <c>docker image
    /// prune</c> with no filter removes every unused image on the host, which
    /// can include images that are not Codon's, so it waits for an explicit
    /// installation decision rather than being routine cleanup.
    /// </summary>
    private const string PrunesDisabled
        = "host-wide docker prunes are disabled on this worker";

    /// <summary>
    /// Initializes the executor over the reclaimer and the Docker runner used
    /// to verify on-host state before any destructive step.
    /// </summary>
    public ReclaimExecutor(
        DiskReclaimer reclaimer,
        IDockerRunner docker,
        ResourceLedger ledger,
        IOptions<WorkerOptions> options,
        ILogger<ReclaimExecutor> logger)
    {
        this.reclaimer = reclaimer;
        this.docker = docker;
        this.ledger = ledger;
        this.options = options;
        this.logger = logger;
    }

    /// <summary>
    /// Executes a reclaim of the named scopes, in the order given. The
    /// destructive steps run under the disk reclaimer's serializing gate, so
    /// the gate's no-running-job check covers the whole request.
    /// </summary>
    /// <param name="requested">
    /// Scope names, duplicates collapsed to the first occurrence; a scope this
    /// worker does not know refuses the whole request before any scope runs.
    /// </param>
    /// <param name="cancellationToken">
    /// Passed to the reclaimer's gate and to each scope's docker calls; a
    /// scope cancelled midway is reported as failed.
    /// </param>
    public async Task<ReclaimResult> ExecuteAsync(
        IReadOnlyList<string> requested,
        CancellationToken cancellationToken)
    {
        // Ordinal comparison means names differing only in case are not merged. The first
        // occurrence keeps its place, so outcomes follow request order.
        List<string> scopes = requested.Distinct(StringComparer.Ordinal).ToList();
        // An empty request never takes the reclaimer's gate and makes no docker calls.
        if (scopes.Count == 0)
        {
            return new ReclaimResult(
                0,
                Array.Empty<ReclaimScopeOutcome>(),
                "no reclaim scopes requested");
        }

        // Any unknown name refuses every scope before the gate. A misspelled name never lets the
        // rest of the request run partway, and each requested scope still gets a refused outcome.
        List<string> unknown = scopes.Where(
            scope => !ReclaimScopes.IsKnown(scope)).ToList();
        if (unknown.Count > 0)
        {
            return Refused(
                scopes,
                "unknown reclaim scopes: " + string.Join(", ", unknown));
        }

        try
        {
            // The running-job check and every removal happen inside one gated call, so the
            // removals are measured against the running set read at its start.
            return await reclaimer.RunReclaimSerializedAsync(
                async token =>
                {
                    // If this listing fails it throws, and the catch below turns that into a
                    // failed outcome for every scope.
                    HashSet<string> running = await RunningJobImagesAsync(
                        docker, token);
                    var conflict = new List<string>();
                    // Only stale-images removes tags that can collide with a running job. A
                    // collision refuses the whole request, not just that scope.
                    if (scopes.Contains("stale-images"))
                    {
                        conflict.AddRange(
                            (await reclaimer.SelectManagedImageTagsAsync(token))
                                .Where(running.Contains));
                    }

                    if (conflict.Count > 0)
                    {
                        return Refused(
                            scopes,
                            "a job is running on "
                                + string.Join(", ", conflict));
                    }

                    // A running image reported as a bare sha256 id has no tag to protect. This
                    // refusal comes before the prune switch is consulted, so it applies even when
                    // prunes are disabled.
                    if (scopes.Contains("dangling-images")
                        && running.Any(
                            image => image.StartsWith(
                                "sha256:",
                                StringComparison.Ordinal)))
                    {
                        // An untagged image is a job's base; the planner
                        // should never request this, but if one is requested,
                        // the safe answer is to refuse.
                        return Refused(
                            scopes,
                            "a job is running on an untagged image");
                    }

                    var outcomes = new List<ReclaimScopeOutcome>();
                    // Scopes run one at a time in request order. ReclaimScopeAsync turns each
                    // scope's exceptions into its own outcome, so the loop always reaches every
                    // scope.
                    foreach (string scope in scopes)
                    {
                        outcomes.Add(
                            await ReclaimScopeAsync(scope, token));
                    }

                    // Refused and failed scopes contribute 0. For example, stale-images freeing
                    // 300 plus a refused build-cache gives a total of 300.
                    var total = outcomes.Sum(
                        outcome => outcome.BytesReclaimed);
                    LogReclaimed(total);
                    return new ReclaimResult(
                        total,
                        outcomes,
                        total > 0
                            ? $"reclaimed {total} bytes"
                            : "nothing to reclaim");
                },
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation of the gate or the running-job check propagates to the caller.
            // Cancellation inside a scope is absorbed there as a failed outcome instead.
            throw;
        }
        catch (Exception exception)
        {
            // Errors outside the per-scope handling, such as listing running jobs or selecting
            // managed tags, fail every scope with the same message.
            return Failed(scopes, exception.Message);
        }
    }

    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "One scope's failure becomes that scope's outcome and " +
            "never masks the scopes that follow.")]
    private async Task<ReclaimScopeOutcome> ReclaimScopeAsync(
        string scope,
        CancellationToken cancellationToken)
    {
        // The switch's default arm runs the workspace reclaim for any name not listed. That relies
        // on ExecuteAsync having already refused unknown names.
        try
        {
            // Host-wide prunes are installation-decision work, off by default.
            if ((scope == "dangling-images"
                    || scope == "build-cache")
                && !options.Value.AllowHostWideDockerPrune)
            {
                // Refused rather than failed, with 0 bytes; the remaining scopes still run.
                return new ReclaimScopeOutcome(scope, "refused", 0, PrunesDisabled);
            }

            (long bytes, string detail) = scope switch
            {
                "stale-images" => (
                    await reclaimer.ReclaimManagedImagesAsync(cancellationToken),
                    "removed stale sandbox images"),
                "dangling-images" => (
                    await reclaimer.ReclaimDanglingImagesAsync(cancellationToken),
                    "pruned dangling images"),
                "build-cache" => (
                    await reclaimer.ReclaimBuildCacheAsync(cancellationToken),
                    "pruned the build cache"),
                "container-logs" => await ReclaimContainerLogsAsync(
                    cancellationToken),
                "orphan-containers" => (
                    await reclaimer.ReclaimOrphanContainersAsync(cancellationToken),
                    "removed orphaned job containers"),
                _ => await ReclaimWorkspacesAsync(cancellationToken),
            };
            // For example, the detail reads "pruned the build cache (4096 bytes)", or "pruned the
            // build cache: nothing to reclaim" when 0.
            return new ReclaimScopeOutcome(
                scope,
                "ok",
                bytes,
                bytes > 0 ? $"{detail} ({bytes} bytes)" : $"{detail}: nothing to reclaim");
        }
        catch (OperationCanceledException)
        {
            // Reported as this scope's outcome instead of rethrown, so the request still returns
            // one outcome per scope.
            return new ReclaimScopeOutcome(scope, "failed", 0, "cancelled");
        }
        catch (Exception exception)
        {
            LogScopeFailed(scope, exception);
            return new ReclaimScopeOutcome(scope, "failed", 0, exception.Message);
        }
    }

    /// <summary>
    /// Truncates the logs of exited and dead job containers by rewriting each
    /// container's log file as an empty file, so the old size becomes
    /// reclaimable. Running containers are never touched.
    /// </summary>
    private async Task<(long Bytes, string Detail)> ReclaimContainerLogsAsync(
        CancellationToken cancellationToken)
    {
        // Without status filters, running containers would be listed too. Only exited and dead job
        // containers are selected, so a live job's log is never truncated.
        ProcessResult list = await docker.RunAsync(
            new[]
            {
                "ps", "-a",
                "--filter", "name=codon-job-",
                "--filter", "status=exited",
                "--filter", "status=dead",
                "--format", "{{.ID}}",
            },
            cancellationToken);
        if (!list.Ok)
        {
            throw new InvalidOperationException("could not list job containers");
        }

        IReadOnlyList<string> ids = Reclamation.ContainerIds(list.Output);
        // With no ids there is nothing to inspect, so the second docker call is skipped.
        if (ids.Count == 0)
        {
            return (0, "nothing to reclaim");
        }

        // One inspect call covers all ids and prints one LogPath per line.
        List<string> inspectArguments = new() { "inspect", "--format", "{{.LogPath}}" };
        inspectArguments.AddRange(ids);
        ProcessResult inspect = await docker.RunAsync(inspectArguments, cancellationToken);
        if (!inspect.Ok)
        {
            throw new InvalidOperationException("could not inspect job containers");
        }

        long bytes = 0;
        foreach (string logPath in inspect.Output.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A missing file is not an error: logging may be disabled, and
            // some runtimes keep logs elsewhere.
            try
            {
                // The size is read before the rewrite and added only after the write succeeds, so
                // a file that cannot be truncated adds nothing.
                long before = new FileInfo(logPath).Length;
                File.WriteAllBytes(logPath, Array.Empty<byte>());
                bytes += before;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
            }
        }

        return (
            bytes,
            bytes > 0
                ? $"truncated {bytes} bytes of job container logs"
                : "nothing to reclaim");
    }

    /// <summary>
    /// Removes finished-job workspaces that no tracked job owns, directory by
    /// directory; a workspace that will not delete is counted and skipped.
    /// </summary>
    [SuppressMessage(
        "Reliability",
        "CA1031:Do not catch general exception types",
        Justification = "A workspace that will not delete is skipped, not " +
            "surfaced as a scope failure.")]
    private async Task<(long Bytes, string Detail)> ReclaimWorkspacesAsync(
        CancellationToken cancellationToken)
    {
        // Relative roots resolve against the process's current directory.
        string root = Path.GetFullPath(options.Value.WorkspaceRoot);
        if (!Directory.Exists(root))
        {
            return (0, "workspace root not present");
        }

        // Read once, so a job tracked after this point is not seen by this pass.
        IReadOnlySet<string> tracked = ledger.TrackedJobs();
        long bytes = 0;
        int removed = 0;
        int skipped = 0;
        foreach (string directory in Directory.EnumerateDirectories(root))
        {
            string name = Path.GetFileName(directory);
            // Only directories named as GUIDs are candidates, and any the ledger tracks are kept.
            // Other directories under the root are never touched.
            if (!Guid.TryParse(name, out _) || tracked.Contains(name))
            {
                continue;
            }

            try
            {
                // Measured first, since nothing is left to measure after the delete.
                bytes += DirectoryUsage.Bytes(directory);
                Directory.Delete(directory, recursive: true);
                removed++;
            }
            catch (Exception exception) when (
                exception is IOException or UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return (
            bytes,
            skipped > 0
                ? $"{removed} finished job workspaces removed, {skipped} could not be removed"
                : removed > 0
                    ? $"{removed} finished job workspaces removed"
                    : "nothing to reclaim");
    }

    /// <summary>
    /// The sandbox image tags with a job container running right now, each
    /// normalized to its tag reference.
    /// </summary>
    private static async Task<HashSet<string>> RunningJobImagesAsync(
        IDockerRunner docker,
        CancellationToken cancellationToken)
    {
        // Without -a this lists only running containers. Image may be a tag or a bare id.
        ProcessResult running = await docker.RunAsync(
            new[] { "ps", "--filter", "name=codon-job-", "--format", "{{.Image}}" },
            cancellationToken);
        if (!running.Ok)
        {
            throw new InvalidOperationException(
                "could not list the running job containers");
        }

        var tags = new HashSet<string>();
        foreach (string line in running.Output.Split(
            '\n',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Normalized so entries compare with the managed tags in the same form; several
            // containers on one image collapse to one entry.
            tags.Add(Sandbox.TagReference(line));
        }

        return tags;
    }

    /// <summary>Builds a result that refuses every scope with the given reason.</summary>
    private static ReclaimResult Refused(
        IReadOnlyList<string> scopes,
        string reason) =>
        new(
            0,
            scopes
                .Select(scope => new ReclaimScopeOutcome(scope, "refused", 0, reason))
                .ToList(),
            reason);

    /// <summary>Builds a result that fails every scope with the given reason.</summary>
    private static ReclaimResult Failed(
        IReadOnlyList<string> scopes,
        string reason) =>
        new(
            0,
            scopes
                .Select(scope => new ReclaimScopeOutcome(scope, "failed", 0, reason))
                .ToList(),
            reason);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Reclaim request freed {Bytes} bytes.")]
    private partial void LogReclaimed(long bytes);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Reclaim scope {Scope} failed.")]
    private partial void LogScopeFailed(string scope, Exception exception);
}
