namespace Codon.Worker;

/// <summary>The note lines a commit's change reasons make, and the changed paths no reason was given for.</summary>
public sealed record ChangeNote(IReadOnlyList<string> Lines, IReadOnlyList<string> Unattributed);

/// <summary>A file in a staged diff and the line ranges its hunks touch in the new version.</summary>
public sealed record ChangedFile(string Path, IReadOnlyList<FileRange> Ranges);

/// <summary>An inclusive, 1-based line range.</summary>
public sealed record FileRange(int Start, int End);
