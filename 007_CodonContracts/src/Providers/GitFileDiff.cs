namespace Codon.Contracts.Providers;

/// <summary>One file's status and unified patch.</summary>
public sealed record GitFileDiff(
    string Path,
    string? PreviousPath,
    string Status,
    bool Binary,
    string? Diff,
    bool DiffTruncated);
