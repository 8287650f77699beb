namespace Codon.Contracts.Providers;

/// <summary>A commit's per-file diffs. <see cref="File"/> set when the reader filtered to one path.</summary>
public sealed record GitCommitDiff(IReadOnlyList<GitFileDiff> Files, GitFileDiff? File);
