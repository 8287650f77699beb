/*
 * Serves read-only repository views (refs, tree, search, files, raw files, history, blame,
 * commits, diffs and comparisons) by resolving a reference to a commit and then reading through a
 * shared byte cache. Each public method loads the repository options, opens one time budget for
 * the whole call, resolves non-SHA references via a cached lookup, and then calls CachedAsync with
 * a key built from the provider id and resolved commit. CachedAsync returns a stored JSON copy
 * when present; otherwise it runs the provider read under WithinBudgetAsync and stores only
 * successful values. Paging and line or byte windowing happen after the cache, so different slices
 * of one listing or file reuse one cached entry.
 */
using Codon.Application.Instance;
using Codon.Contracts.Providers;
using Codon.Domain.Common;
using Microsoft.Extensions.Logging;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Codon.Application.Providers;

public sealed partial class RepositoryReadService
{
    private readonly IGitCodeReader _reader;
    private readonly IGitRepositoryBrowser _browser;
    /// <summary>
    /// Shared cache that stores serialized CachedValue payloads; entries are keyed by strings such
    /// as "tree:{provider}:{commit}:{path}", so any key format change makes existing entries
    /// unreachable rather than misread.
    /// </summary>
    private readonly IRepositoryReadCache _cache;
    private readonly IInstanceSettingsAccessor _settings;
    private readonly ILogger<RepositoryReadService> _logger;
    /// <summary>
    /// Line count returned by WindowLines when the query gives no LineLimit.
    /// </summary>
    private const int DefaultLineWindow = 200;
    /// <summary>
    /// Byte count returned by WindowBytes when the query gives no ByteLimit; 1,048,576 is 1024 ×
    /// 1024.
    /// </summary>
    private const int DefaultByteWindow = 1_048_576;
    /// <summary>
    /// Upper bound applied by CapRawFile before a raw file is cached; 10,485,760 is ten times
    /// DefaultByteWindow.
    /// </summary>
    private const int MaxRawBytes = 10_485_760;
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive reads, so cache writes and reads must
    /// both go through this instance to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Keeps the time the file was fetched, so a window cut from a cached copy reports when the
    /// content was actually read rather than when it was served.
    /// </summary>
    private sealed record CachedFile(GitFile File, DateTimeOffset CachedAt);
    /// <summary>
    /// Cache envelope that stores the Truncated flag next to the value, so a cache hit reports the
    /// same truncation as the original read.
    /// </summary>
    private sealed record CachedValue<T>(T Value, bool Truncated);

    public RepositoryReadService(
        IGitCodeReader reader,
        IGitRepositoryBrowser browser,
        IRepositoryReadCache cache,
        IInstanceSettingsAccessor settings,
        ILogger<RepositoryReadService> logger)
    { _reader = reader; _browser = browser; _cache = cache; _settings = settings; _logger = logger; }

    public async Task<GitCodeResult<GitRefListing>> GetRefsAsync(GetRepositoryRefsQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        // Refs use RefTtlSeconds rather than CacheTtlSeconds, and CachedAt is stamped at fetch
        // time, so a cache hit returns the original fetch time.
        return await CachedAsync("refs:" + providerId, options, options.RefTtlSeconds, async c =>
        {
            var result = await _browser.ListRefsAsync(providerId, c);
            return result.Value is null ? GitCodeResults.Fail<GitRefListing>(result.Failure.GetValueOrDefault())
                : GitCodeResults.FromValue(result.Value with { CachedAt = DateTimeOffset.UtcNow }, false);
        }, budget, cancellationToken);
    }

    public async Task<GitCodeResult<GitTreeListing>> GetTreeAsync(GetRepositoryTreeQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        // The cache key below uses the resolved commit, not the requested reference, so a branch
        // that moves is picked up once its ref entry expires under RefTtlSeconds.
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitTreeListing>(resolved.Failure.GetValueOrDefault());
        // The full listing is cached once per commit and path and Page is applied afterwards, so
        // requests for different offsets share one entry.
        return Paged(await CachedAsync($"tree:{providerId}:{commit}:{query.Path ?? string.Empty}", options, options.CacheTtlSeconds, async c =>
        {
            var result = await _reader.ListTreeAsync(providerId, commit, query.Path, c);
            return result.Value is null ? GitCodeResults.Fail<GitTreeListing>(result.Failure.GetValueOrDefault())
                : GitCodeResults.FromValue(new GitTreeListing(result.Value.DistinctBy(e => e.Path).ToList(), result.Truncated, commit, DateTimeOffset.UtcNow), result.Truncated);
        }, budget, cancellationToken), listing => Page(listing, query.Offset, query.Limit));
    }

    public async Task<GitCodeResult<GitSearchListing>> SearchAsync(GetRepositorySearchQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitSearchListing>(resolved.Failure.GetValueOrDefault());
        return await CachedAsync($"search:{providerId}:{commit}:{query.Query}", options, options.CacheTtlSeconds, async c =>
        { var result = await _reader.SearchContentAsync(providerId, commit, query.Query, c); return result.Value is null ? GitCodeResults.Fail<GitSearchListing>(result.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(new GitSearchListing(result.Value, result.Truncated, commit, DateTimeOffset.UtcNow), result.Truncated); }, budget, cancellationToken);
    }

    public async Task<GitCodeResult<GitFileWindow>> GetFileAsync(GetRepositoryFileQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitFileWindow>(resolved.Failure.GetValueOrDefault());
        // The whole file is cached with its fetch time; Window then cuts the requested lines or
        // bytes on every call, hit or miss.
        var cached = await CachedAsync($"file:{providerId}:{commit}:{query.Path}", options, options.CacheTtlSeconds, async c =>
        {
            var result = await _browser.ReadFileAsync(providerId, commit, query.Path, c);
            return result.Value is null ? GitCodeResults.Fail<CachedFile>(result.Failure.GetValueOrDefault())
                : GitCodeResults.FromValue(new CachedFile(result.Value, DateTimeOffset.UtcNow), false);
        }, budget, cancellationToken);
        // Window always reports Truncated through its own computation, so the outer result passes
        // false here.
        return cached.Value is null ? GitCodeResults.Fail<GitFileWindow>(cached.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(Window(cached.Value, query, commit), false);
    }

    public async Task<GitCodeResult<GitRawFile>> GetRawFileAsync(ProjectId projectId, string reference, string path, CancellationToken cancellationToken = default)
    {
        var providerId = projectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitRawFile>(resolved.Failure.GetValueOrDefault());
        // CapRawFile runs before the value reaches CachedAsync, so the cache never holds more than
        // MaxRawBytes elements of content for one raw file.
        return await CachedAsync($"raw:{providerId}:{commit}:{path}", options, options.CacheTtlSeconds, async c =>
        { var result = await _browser.ReadRawFileAsync(providerId, commit, path, c); return result.Value is null ? GitCodeResults.Fail<GitRawFile>(result.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(CapRawFile(result.Value), false); }, budget, cancellationToken);
    }

    /// <summary>
    /// Leaves files at or under the cap untouched; longer ones keep the first MaxRawBytes elements
    /// of Content and are marked Truncated, e.g. a content length of 10,485,761 becomes 10,485,760.
    /// </summary>
    private static GitRawFile CapRawFile(GitRawFile file) =>
        file.Content.Length <= MaxRawBytes ? file : file with
        {
            Content = file.Content[..MaxRawBytes],
            Truncated = true,
        };

    public async Task<GitCodeResult<GitHistoryListing>> GetHistoryAsync(GetRepositoryHistoryQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitHistoryListing>(resolved.Failure.GetValueOrDefault());
        // As with the tree, the full history is cached per commit and path and then paged, with
        // Truncated carried through from the provider.
        return Paged(await CachedAsync($"history:{providerId}:{commit}:{query.Path ?? string.Empty}", options, options.CacheTtlSeconds, async c =>
        { var result = await _browser.GetFileHistoryAsync(providerId, commit, query.Path, c); return result.Value is null ? GitCodeResults.Fail<GitHistoryListing>(result.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(new GitHistoryListing(result.Value, result.Truncated, commit, DateTimeOffset.UtcNow), result.Truncated); }, budget, cancellationToken), listing => Page(listing, query.Offset, query.Limit));
    }

    public async Task<GitCodeResult<GitBlameListing>> GetBlameAsync(GetRepositoryBlameQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitBlameListing>(resolved.Failure.GetValueOrDefault());
        // The ranged path is taken only when both StartLine and EndLine are given; the range is
        // part of the key, so each range is cached separately from the whole-file blame.
        if (query.StartLine is { } startLine && query.EndLine is { } endLine)
            return await CachedAsync($"blame:{providerId}:{commit}:{query.Path}:{startLine}-{endLine}", options, options.CacheTtlSeconds, async c =>
            {
                // BlameRangeAsync returns bare hunks rather than a result, so null maps to
                // MalformedResponse and an HttpRequestException maps to ProviderUnavailable; other
                // exceptions propagate to the caller.
                try { var hunks = await _reader.BlameRangeAsync(providerId, commit, query.Path, startLine, endLine, c); return hunks is null ? GitCodeResults.Fail<GitBlameListing>(GitCodeFailure.MalformedResponse) : GitCodeResults.FromValue(new GitBlameListing(hunks, commit, DateTimeOffset.UtcNow), false); }
                catch (HttpRequestException) { return GitCodeResults.Fail<GitBlameListing>(GitCodeFailure.ProviderUnavailable); }
            }, budget, cancellationToken);
        return await CachedAsync($"blame:{providerId}:{commit}:{query.Path}", options, options.CacheTtlSeconds, async c =>
        { var result = await _browser.BlameFileAsync(providerId, commit, query.Path, c); var hunks = result.Value; return hunks is null ? GitCodeResults.Fail<GitBlameListing>(result.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(new GitBlameListing(hunks, commit, DateTimeOffset.UtcNow), false); }, budget, cancellationToken);
    }

    public async Task<GitCodeResult<GitCommitDetail>> GetCommitAsync(GetRepositoryCommitQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitCommitDetail>(resolved.Failure.GetValueOrDefault());
        // The cache key holds only the commit, because commit details do not depend on any path or
        // reference name.
        return await CachedAsync($"commit:{providerId}:{commit}", options, options.CacheTtlSeconds, async c =>
        { var result = await _browser.GetCommitAsync(providerId, commit, c); return result.Value is { } value ? GitCodeResults.FromValue(value, false) : GitCodeResults.Fail<GitCommitDetail>(result.Failure.GetValueOrDefault()); }, budget, cancellationToken);
    }

    public async Task<GitCodeResult<GitCommitDiff>> GetCommitDiffAsync(GetRepositoryCommitDiffQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        var resolved = await ResolveRefAsync(providerId, query.Reference, options, budget, cancellationToken);
        if (resolved.Value is not { } commit) return GitCodeResults.Fail<GitCommitDiff>(resolved.Failure.GetValueOrDefault());
        // The summary cached here drops each file's Diff body and clears DiffTruncated, so the
        // shared entry stays small and holds only the file list.
        var cached = await CachedAsync($"commitdiff:{providerId}:{commit}", options, options.CacheTtlSeconds, async c =>
        {
            var result = await _browser.GetCommitDiffsAsync(providerId, commit, c);
            return result.Value is null ? GitCodeResults.Fail<IReadOnlyList<GitFileDiff>>(result.Failure.GetValueOrDefault())
                : GitCodeResults.FromValue<IReadOnlyList<GitFileDiff>>(
                    [.. result.Value.Select(file => file with { Diff = null, DiffTruncated = false })],
                    false);
        }, budget, cancellationToken);
        if (cached.Value is not { } files) return GitCodeResults.Fail<GitCommitDiff>(cached.Failure.GetValueOrDefault());
        // Without a path the summary list is returned alone; with a path the single full diff is
        // fetched and attached.
        if (query.Path is not { } path)
            return GitCodeResults.FromValue(new GitCommitDiff(files, null), false);

        // A failure to find or read the requested file fails the whole call, even though the
        // summary list was already read.
        var file = await CommitFileDiffAsync(providerId, commit, path, options, budget, cancellationToken);
        return file.Failure is { } detailFailure
            ? GitCodeResults.Fail<GitCommitDiff>(detailFailure)
            : GitCodeResults.FromValue(new GitCommitDiff(files, file.Value), false);
    }

    /// <summary>
    /// Reads the full commit diffs again and picks one file, caching the chosen diff under its own
    /// key so repeated requests for the same file skip the provider.
    /// </summary>
    private async Task<GitCodeResult<GitFileDiff>> CommitFileDiffAsync(
        string projectId,
        string commit,
        string path,
        RepositoryOptions options,
        CancellationTokenSource budget,
        CancellationToken cancellationToken)
    {
        return await CachedAsync($"commitdifffile:{projectId}:{commit}:{path}", options, options.CacheTtlSeconds, async token =>
    {
        // Runs inside CachedAsync, which also applies WithinBudgetAsync, so this read is raced
        // against the same budget at both levels.
        var result = await WithinBudgetAsync(c => _browser.GetCommitDiffsAsync(projectId, commit, c), options, budget, token);
        // Matching on PreviousPath as well lets a renamed file be found by its old path; the first
        // match wins.
        var file = result.Value?.FirstOrDefault(file => file.Path == path || file.PreviousPath == path);
        return file is null
            ? GitCodeResults.Fail<GitFileDiff>(result.Failure ?? GitCodeFailure.NotFound)
            : GitCodeResults.FromValue(file, false);
        }, budget, cancellationToken);
    }

    public async Task<GitCodeResult<GitRefComparison>> GetComparisonAsync(GetRepositoryComparisonQuery query, CancellationToken cancellationToken = default)
    {
        var providerId = query.ProjectId.Value;
        var options = await _settings.GetRepositoryAsync(cancellationToken);
        using var budget = CreateBudget(options, cancellationToken);
        // Both references are resolved in order under the one budget, and the first failure ends
        // the call.
        var from = await ResolveRefAsync(providerId, query.FromReference, options, budget, cancellationToken);
        if (from.Value is not { } fromCommit) return GitCodeResults.Fail<GitRefComparison>(from.Failure.GetValueOrDefault());
        var to = await ResolveRefAsync(providerId, query.ToReference, options, budget, cancellationToken);
        if (to.Value is not { } toCommit) return GitCodeResults.Fail<GitRefComparison>(to.Failure.GetValueOrDefault());
        var cached = await CachedAsync($"compare:{providerId}:{fromCommit}:{toCommit}", options, options.CacheTtlSeconds, async c =>
        { var result = await _browser.CompareRefsAsync(providerId, fromCommit, toCommit, c); return result.Value is null ? GitCodeResults.Fail<GitRefComparison>(result.Failure.GetValueOrDefault()) : GitCodeResults.FromValue(new GitRefComparison([.. result.Value.Select(change => new GitFileChange(change.Path, change.Status, change.PreviousPath))], fromCommit, toCommit, DateTimeOffset.UtcNow), false); }, budget, cancellationToken);
        if (cached.Value is not { } comparison) return GitCodeResults.Fail<GitRefComparison>(cached.Failure.GetValueOrDefault());
        if (query.Path is not { } path)
            return GitCodeResults.FromValue(comparison, false);

        var file = await CompareFileDiffAsync(providerId, fromCommit, toCommit, path, options, budget, cancellationToken);
        return file.Failure is { } detailFailure
            ? GitCodeResults.Fail<GitRefComparison>(detailFailure)
            : GitCodeResults.FromValue(comparison with { File = file.Value }, false);
    }

    /// <summary>
    /// Works like CommitFileDiffAsync but over the changes between two commits, with both commits
    /// and the path in the key.
    /// </summary>
    private async Task<GitCodeResult<GitFileDiff>> CompareFileDiffAsync(
        string projectId,
        string fromCommit,
        string toCommit,
        string path,
        RepositoryOptions options,
        CancellationTokenSource budget,
        CancellationToken cancellationToken)
    {
        return await CachedAsync(
            $"compare-diff:{projectId}:{fromCommit}:{toCommit}:{path}",
            options,
            options.CacheTtlSeconds,
            async token =>
        {
            var result = await WithinBudgetAsync(
                c => _browser.CompareRefsAsync(projectId, fromCommit, toCommit, c),
                options,
                budget,
                token);
            var file = result.Value?.FirstOrDefault(file => file.Path == path || file.PreviousPath == path);
            return file is null
                ? GitCodeResults.Fail<GitFileDiff>(result.Failure ?? GitCodeFailure.NotFound)
                : GitCodeResults.FromValue(file, false);
        }, budget, cancellationToken);
    }

    private async Task<GitCodeResult<string>> ResolveRefAsync(string projectId, string reference, RepositoryOptions options, CancellationTokenSource budget, CancellationToken cancellationToken)
    {
        // A 40- or 64-character hex string is taken as a commit as given, with no provider call
        // and no case change, so upper- and lower-case forms produce separate cache keys
        // downstream.
        if (IsCommitSha(reference)) return GitCodeResults.FromValue(reference, false);
        // Named references are cached for RefTtlSeconds, which bounds how long a moved branch or
        // tag keeps resolving to its old commit.
        return await CachedAsync("ref:" + projectId + ":" + reference, options, options.RefTtlSeconds, c => _browser.ResolveRefAsync(projectId, reference, c), budget, cancellationToken);
    }

    private async Task<GitCodeResult<T>> CachedAsync<T>(string key, RepositoryOptions options, int ttlSeconds, Func<CancellationToken, Task<GitCodeResult<T>>> read, CancellationTokenSource budget, CancellationToken cancellationToken) where T : class
    {
        // A hit returns without touching the provider or the budget; a payload that deserializes
        // to null is reported as ProviderUnavailable rather than thrown.
        if (_cache.TryGet(key) is { } cached)
        {
            var decoded = JsonSerializer.Deserialize<CachedValue<T>>(cached, Json);
            return decoded is null ? GitCodeResults.Fail<T>(GitCodeFailure.ProviderUnavailable)
                : GitCodeResults.FromValue(decoded.Value, decoded.Truncated);
        }
        // Failures are never stored, so the next call after a failed read tries the provider
        // again.
        var result = await WithinBudgetAsync(read, options, budget, cancellationToken);
        if (result.Value is { } value)
            _cache.TrySet(key, JsonSerializer.SerializeToUtf8Bytes(new CachedValue<T>(value, result.Truncated), Json), DateTimeOffset.UtcNow.AddSeconds(ttlSeconds), options.CacheMaxEntries, options.CacheMaxBytes);
        return result;
    }

    /// <summary>
    /// Links to the caller's token and adds ProviderTimeoutSeconds, so either the caller or the
    /// timeout cancels every read in the call; public methods dispose it with using when they
    /// return.
    /// </summary>
    private static CancellationTokenSource CreateBudget(RepositoryOptions options, CancellationToken cancellationToken)
    {
        var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        source.CancelAfter(TimeSpan.FromSeconds(options.ProviderTimeoutSeconds));
        return source;
    }

    private async Task<GitCodeResult<T>> WithinBudgetAsync<T>(
        Func<CancellationToken, Task<GitCodeResult<T>>> read,
        RepositoryOptions options,
        CancellationTokenSource budget,
        CancellationToken cancellationToken) where T : class
    {
        // Some HTTP handlers ignore cancellation after the response starts. The
        // request's overall budget must still be enforceable at this boundary.
        var readTask = read(budget.Token);
        // The infinite delay finishes only when the budget token is cancelled, so whichever comes
        // first, the read or the budget, decides the outcome.
        var completed = await Task.WhenAny(readTask, Task.Delay(Timeout.InfiniteTimeSpan, budget.Token));
        if (completed != readTask)
        {
            // This branch also runs when the caller's own token fired, because the budget is
            // linked to it; the result is still ProviderUnavailable and the budget warning is
            // logged.
            ProviderBudgetElapsed(options.ProviderTimeoutSeconds);
            return GitCodeResults.Fail<T>(GitCodeFailure.ProviderUnavailable);
        }
        try { return await readTask; }
        catch (OperationCanceledException) when (budget.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            ProviderBudgetElapsed(options.ProviderTimeoutSeconds);
            return GitCodeResults.Fail<T>(GitCodeFailure.ProviderUnavailable);
        }
    }

    /// <summary>
    /// Applies a page or window function to a successful value and keeps the original Truncated
    /// flag; failures pass through unchanged.
    /// </summary>
    private static GitCodeResult<TOut> Paged<TIn, TOut>(GitCodeResult<TIn> result, Func<TIn, TOut> page)
        => result.Value is null
            ? GitCodeResults.Fail<TOut>(result.Failure.GetValueOrDefault())
            : GitCodeResults.FromValue(page(result.Value), result.Truncated);

    private static GitTreeListing Page(GitTreeListing listing, int offset, int limit)
    {
        // Negative offsets are treated as zero; a negative limit makes Take return nothing.
        var safeOffset = Math.Max(offset, 0);
        var entries = listing.Entries.Skip(safeOffset).Take(limit).ToList();
        return listing with
        {
            Entries = entries,
            Truncated = listing.Truncated || safeOffset + entries.Count < listing.Entries.Count,
        };
    }

    /// <summary>
    /// Same paging rule as the tree overload, applied to commits.
    /// </summary>
    private static GitHistoryListing Page(GitHistoryListing listing, int offset, int limit)
    {
        var safeOffset = Math.Max(offset, 0);
        var commits = listing.Commits.Skip(safeOffset).Take(limit).ToList();
        return listing with
        {
            Commits = commits,
            Truncated = listing.Truncated || safeOffset + commits.Count < listing.Commits.Count,
        };
    }

    /// <summary>
    /// Any byte offset or byte limit selects byte windowing; otherwise lines are used even when no
    /// line fields are set.
    /// </summary>
    private static GitFileWindow Window(CachedFile file, GetRepositoryFileQuery query, string commit)
        => query.ByteOffset is not null || query.ByteLimit is not null
            ? WindowBytes(file.File, query, commit, file.CachedAt)
            : WindowLines(file.File, query, commit, file.CachedAt);

    private static GitFileWindow WindowLines(GitFile file, GetRepositoryFileQuery query, string commit, DateTimeOffset cachedAt)
    {
        var lines = SplitLines(file.Content);
        // Start is 1-based and clamped into the file, e.g. three lines with StartLine 5 start at
        // 3; an empty file keeps start 1 and selects nothing.
        var start = lines.Count == 0 ? 1 : Math.Clamp(query.StartLine ?? 1, 1, lines.Count);
        var selected = lines.Skip(start - 1).Take(query.LineLimit ?? DefaultLineWindow).ToList();
        // When nothing is selected, end is start − 1 and the start and end fields are returned as
        // null.
        var end = start + selected.Count - 1;
        return new(file.Path, query.Reference, commit, string.Join('\n', selected), lines.Count, selected.Count == 0 ? null : start, selected.Count == 0 ? null : end, null, file.Truncated || end < lines.Count, cachedAt);
    }

    private static GitFileWindow WindowBytes(GitFile file, GetRepositoryFileQuery query, string commit, DateTimeOffset cachedAt)
    {
        var bytes = Encoding.UTF8.GetBytes(file.Content);
        // The offset is clamped into the byte array and then moved forward past UTF-8 continuation
        // bytes (top bits 10), so the window never starts inside a multi-byte character.
        var offset = Math.Clamp(query.ByteOffset ?? 0, 0, bytes.Length);
        while (offset < bytes.Length && (bytes[offset] & 0b1100_0000) == 0b1000_0000) offset++;
        // The sum is done in long so a large ByteLimit cannot overflow int, and the end is kept at
        // or after the offset.
        var end = Math.Max(offset, (int)Math.Min(bytes.Length, (long)offset + (query.ByteLimit ?? DefaultByteWindow)));
        while (end > offset && end < bytes.Length && (bytes[end] & 0b1100_0000) == 0b1000_0000) end--;
        // The adjusted byte offset is returned so the caller can continue from a character
        // boundary; line start and end are null in this mode.
        return new(file.Path, query.Reference, commit, Encoding.UTF8.GetString(bytes, offset, end - offset), TotalLines(file.Content), null, null, offset, file.Truncated || end < bytes.Length, cachedAt);
    }

    /// <summary>
    /// Splits on '\n' only, so any '\r' stays on its line; e.g. "a\nb\n" splits to a, b and an
    /// empty string, and the trailing empty string is dropped.
    /// </summary>
    private static List<string> SplitLines(string content)
    {
        if (content.Length == 0) return [];
        var lines = content.Split('\n');
        return lines[^1] == string.Empty && content.EndsWith('\n') ? [.. lines[..^1]] : [.. lines];
    }
    /// <summary>
    /// Counts newline characters and adds one when the last line has no newline, e.g. "a\nb" and
    /// "a\nb\n" both give 2, matching SplitLines.
    /// </summary>
    private static int TotalLines(string content) => content.Length == 0 ? 0 : content.Count(line => line == '\n') + (content[^1] == '\n' ? 0 : 1);

    /// <summary>
    /// 40 and 64 are the lengths of SHA-1 and SHA-256 object names in hex; upper- and lower-case
    /// digits are both accepted.
    /// </summary>
    private static bool IsCommitSha(string reference)
        => reference.Length is 40 or 64 && reference.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f' or >= 'A' and <= 'F');

    /// <summary>
    /// Source-generated logging method, which is why the class is declared partial; it reports the
    /// configured timeout in seconds.
    /// </summary>
    [LoggerMessage(EventId = 1, Level = LogLevel.Warning, Message = "A repository read exceeded the {Seconds}-second provider budget and failed as provider-unavailable.")]
    private partial void ProviderBudgetElapsed(int seconds);
}
