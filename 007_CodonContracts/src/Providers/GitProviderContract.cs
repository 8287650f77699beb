namespace Codon.Contracts.Providers;

/// <summary>A repository branch.</summary>
public sealed record GitBranch(
    string Name,
    bool IsDefault,
    bool Protected,
    string? LastCommitTitle,
    DateTimeOffset? LastCommitAt);

/// <summary>A single entry in a repository directory listing.</summary>
public sealed record GitTreeEntry(string Name, string Path, string Type);

/// <summary>File content resolved at a given branch/tag/sha.</summary>
public sealed record GitFile(string Path, string Reference, string Content, bool Truncated);

/// <summary>
/// Raw file bytes resolved at a branch/tag/sha. <see cref="GitFile"/> stays the text path.
/// </summary>
public sealed record GitRawFile(string Path, string Reference, byte[] Content, bool Truncated = false);
