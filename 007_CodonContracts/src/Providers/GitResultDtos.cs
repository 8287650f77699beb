using System;
using System.Collections.Generic;

namespace Codon.Contracts.Providers;

/// <summary>
/// Symbol-search result listing. Matches holds the (bounded) result set and
/// Truncated signals that the result set was capped.
/// </summary>
public sealed record GitSearchListing(
    IReadOnlyList<GitSearchMatch> Matches,
    bool Truncated,
    string? ResolvedCommit,
    DateTimeOffset? CachedAt);

/// <summary>
/// File-read window. Content is the clipped text; StartLine/EndLine/ByteOffset describe
/// the window position when known (null otherwise); TotalLines is the file's line count;
/// Truncated signals that the content was capped.
/// </summary>
public sealed record GitFileWindow(
    string Path,
    string Reference,
    string ResolvedCommit,
    string Content,
    int TotalLines,
    int? StartLine,
    int? EndLine,
    int? ByteOffset,
    bool Truncated,
    DateTimeOffset? CachedAt);

/// <summary>
/// Ref-history listing. Commits is the capped commit list; Truncated signals that the
/// cap was applied.
/// </summary>
public sealed record GitHistoryListing(
    IReadOnlyList<GitCommitInfo> Commits,
    bool Truncated,
    string? ResolvedCommit,
    DateTimeOffset? CachedAt);

/// <summary>One scoped-blame hunk: a line range attributed to a commit.</summary>
public sealed record GitBlameHunk(
    string CommitSha,
    int StartLine,
    int EndLine,
    string? CommitTitle = null,
    string? AuthorName = null,
    DateTimeOffset? CommittedAt = null);

/// <summary>Scoped-blame listing for a line range.</summary>
public sealed record GitBlameListing(
    IReadOnlyList<GitBlameHunk> Hunks,
    string? ResolvedCommit,
    DateTimeOffset? CachedAt);
