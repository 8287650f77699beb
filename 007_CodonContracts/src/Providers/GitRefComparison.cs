namespace Codon.Contracts.Providers;

/// <summary>Files changed between two refs (a branch and its base), and the pair of commits that were compared.</summary>
public sealed record GitRefComparison(
    IReadOnlyList<GitFileChange> Changes,
    string FromCommit,
    string ToCommit,
    DateTimeOffset? CachedAt,
    GitFileDiff? File = null);
