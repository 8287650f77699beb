
namespace Codon.Contracts.Providers;

/// <summary>Engine-supplied commit metadata.</summary>
public sealed record GitCommitInfo(
    string Sha,
    string Title,
    string AuthorName,
    DateTimeOffset? CommittedAt);

/// <summary>Engine-supplied tag metadata.</summary>
public sealed record GitTag(string Name, string CommitSha, string Message);

/// <summary>Engine-supplied file-change metadata.</summary>
public sealed record GitFileChange(string Path, string Status, string PreviousPath);

/// <summary>Engine-supplied code result with truncation signal.</summary>
public sealed record GitCodeResult<T>(T Value, GitCodeFailure? Failure, bool Truncated = false);

/// <summary>Engine-supplied bounded ref listing.</summary>
public sealed record GitRefListing(
    IReadOnlyList<GitBranch> Branches,
    IReadOnlyList<GitTag> Tags,
    string DefaultBranch,
    bool Truncated,
    DateTimeOffset? CachedAt);

/// <summary>Engine-supplied bounded tree listing.</summary>
public sealed record GitTreeListing(
    IReadOnlyList<GitTreeEntry> Entries,
    bool Truncated,
    string ResolvedCommit,
    DateTimeOffset? CachedAt);

/// <summary>Engine-supplied bounded search match.</summary>
public sealed record GitSearchMatch(
    string Path,
    int Line,
    string Snippet);
