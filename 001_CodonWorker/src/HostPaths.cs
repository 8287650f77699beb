namespace Codon.Worker;

/// <summary>
/// Host paths as the file system sees them, for checks of what lies inside the workspace.
/// </summary>
public static class HostPaths
{
    /// <summary>
    /// The canonical absolute path: every symbolic link on the way is resolved and `.`/`..` are
    /// taken after it, so the path need not exist; its missing tail is kept as written.
    /// </summary>
    public static string Real(string path) =>
        Resolve(Path.IsPathRooted(path) ? path : Path.Combine(Directory.GetCurrentDirectory(), path), 0);

    /// <summary>Whether the path is the root itself or beneath it; both are taken as given.</summary>
    public static bool IsWithin(string root, string path)
    {
        var prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return string.Equals(path, root, StringComparison.Ordinal) || path.StartsWith(prefix, StringComparison.Ordinal);
    }

    static string Resolve(string path, int links)
    {
        var top = Path.GetPathRoot(path)!;
        var current = top;
        foreach (var part in path[top.Length..].Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                current = Path.GetDirectoryName(current) ?? top;
                continue;
            }
            current = Path.Combine(current, part);
            // A link loop stops being followed after as many links as the kernel allows.
            if (links < 40 && new FileInfo(current).LinkTarget is { } target)
                current = Resolve(Path.IsPathRooted(target) ? target : Path.Combine(Path.GetDirectoryName(current)!, target), links + 1);
        }
        return current;
    }
}
