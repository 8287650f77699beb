/*
 * Projects one job, its run, work-item titles, an event tail and committed Git changes into a job
 * view plus file rows sorted by path. Build feeds each event through ParseTouch, which keeps only
 * shell write or edit commands carrying a JSON path, and NormalizePath turns that path into a
 * workspace-relative form. Committed changes then overwrite event rows for the same path.
 * IsRelevant picks which jobs get projected, and BaseBranch picks the branch a job is compared
 * against.
 */
using System.Text.Json;

using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Pure read-model projection and event-normalisation rules. Kept outside the async handler so
/// the liveness, rename, and cursor invariants can be tested without storage or Git infrastructure.
/// </summary>
internal static class CodeActivityProjection
{
    /// <summary>
    /// A finished job stays relevant for this long after completion; for example, one completed 14
    /// minutes ago is shown and one completed 16 minutes ago is not.
    /// </summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A running job with no activity for longer than this is flagged as stale.
    /// </summary>
    public static readonly TimeSpan StaleWindow = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Upper bound on events fetched by one incremental poll.
    /// </summary>
    public const int MaxIncrementalEvents = 1000;

    public static bool IsRelevant(Job job, DateTimeOffset now) =>
        // Cancelled sessions stay visible with their last captured state once the watcher and
        // container have stopped, matching failed and interrupted work in the Web UI.
        job.Status is JobStatus.Running or JobStatus.AwaitingPermission ||
        job.CompletedAt is { } completedAt && now - completedAt <= RecentWindow;

    /// <summary>
    /// One-off kinds compare against the run's base branch and all other kinds against its
    /// integration branch; when there is no run the result is null, which Build renders as an empty
    /// string.
    /// </summary>
    public static string? BaseBranch(DevelopmentRun? run, Job job) => run is null ? null :
        job.Kind is JobKind.OneOffPull or JobKind.OneOffIssue or JobKind.OneOffTask ? run.BaseBranch : run.IntegrationBranch;

    public static (CodeActivityJobView Job, IReadOnlyList<CodeActivityFileView> Files) Build(
        Job job,
        DevelopmentRun? run,
        IReadOnlyDictionary<Domain.Common.WorkItemId, string> titles,
        IReadOnlyList<JobEvent> jobEvents,
        IReadOnlyList<Contracts.Providers.GitFileChange>? committed,
        long lastSeq,
        DateTimeOffset lastActivity,
        DateTimeOffset now)
    {
        // Paths match exactly and case-sensitively, and a later touch replaces an earlier one, so
        // each row reflects the last event for its path.
        var files = new Dictionary<string, (string Status, bool Committed, long Seq, DateTimeOffset At)>(StringComparer.Ordinal);
        foreach (var jobEvent in jobEvents)
        {
            if (ParseTouch(jobEvent) is not var (path, status)) continue;
            // A second write to a path already recorded as added is reported as modified instead.
            var normalised = files.TryGetValue(path, out var existing) && existing.Status is "added" && status is "added"
                ? "modified" : status;
            files[path] = (normalised, false, jobEvent.Seq, jobEvent.CreatedAt);
        }
        // Committed entries override event rows, taking the Git status, Seq 0 and the current
        // time.
        if (committed is not null)
            foreach (var change in committed)
                files[change.Path] = (change.Status, true, 0, now);

        var running = job.Status is JobStatus.Running or JobStatus.AwaitingPermission;
        var fileViews = files.Select(entry => new CodeActivityFileView(
            job.Id.Value, entry.Key, entry.Value.Status, entry.Value.Committed, entry.Value.Seq, entry.Value.At))
            .OrderBy(file => file.Path, StringComparer.Ordinal).ToList();
        var jobView = new CodeActivityJobView(
            job.Id.Value,
            job.WorkItemId?.Value,
            job.WorkItemId is { } itemId ? titles.GetValueOrDefault(itemId, "(unknown)") : DeliveryViews.JobTitle(job.Kind),
            job.Kind.ToString(),
            job.Status.ToString(),
            job.Phase.ToString(),
            job.Branch,
            BaseBranch(run, job) ?? string.Empty,
            running,
            running && now - lastActivity > StaleWindow,
            job.CompletedAt,
            lastSeq,
            lastActivity);
        return (jobView, fileViews);
    }

    /// <summary>
    /// Normalise Claude's structured shell events at the point of ingestion, without changing the
    /// generic job-event contract. Only workspace-level writes and edits are file mutations; reads,
    /// commits, reviews, and arbitrary commands leave the file panel deliberately unmoved.
    /// </summary>
    public static (string Path, string Status)? ParseTouch(JobEvent jobEvent)
    {
        // For example, "$ Write {"path":"/workspace/src/a.cs"}" yields ("src/a.cs", "added").
        if (jobEvent.Kind != "tool" || jobEvent.Text is not { } text || !text.StartsWith("$ ", StringComparison.Ordinal)) return null;
        var command = text[2..];
        var separator = command.IndexOf(' ');
        // A verb and a non-empty argument must both follow the first space.
        if (separator <= 0 || separator == command.Length - 1) return null;
        var verb = command[..separator].ToLowerInvariant();
        // The verb is matched by substring and checked for "write" before "edit".
        var status = verb.Contains("write", StringComparison.Ordinal) ? "added" :
                     verb.Contains("edit", StringComparison.Ordinal) ? "modified" : null;
        if (status is null) return null;

        string? rawPath = null;
        try
        {
            using var doc = JsonDocument.Parse(command[(separator + 1)..]);
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                // The property name is matched case-insensitively, and a missing or non-string
                // value leaves rawPath null.
                var property = doc.RootElement.EnumerateObject()
                    .FirstOrDefault(candidate => string.Equals(candidate.Name, "path", StringComparison.OrdinalIgnoreCase));
                if (property.Value.ValueKind == JsonValueKind.String) rawPath = property.Value.GetString();
            }
        }
        catch (JsonException) { return null; }

        var path = NormalizePath(rawPath);
        return path is { Length: > 0 } ? (path, status) : null;
    }

    private static string? NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Backslashes become forward slashes before the prefix checks, so Windows-style paths
        // match too.
        var value = path.Trim().Replace('\\', '/');
        if (value.StartsWith("/workspace/", StringComparison.OrdinalIgnoreCase))
            value = value["/workspace/".Length..];
        // For example, "././a.cs" becomes "a.cs".
        while (value.StartsWith("./", StringComparison.Ordinal))
            value = value[2..];
        value = value.TrimStart('/');
        // Any path containing a ".." segment is dropped entirely.
        if (value.Length == 0 || value.Split('/').Contains("..", StringComparer.Ordinal)) return null;
        return value;
    }

}
