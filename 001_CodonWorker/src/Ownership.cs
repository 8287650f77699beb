using System.Globalization;

namespace Codon.Worker;

/// <summary>A file's owner, group and octal mode, as <c>stat -c '%u %g %a'</c> prints them.</summary>
public sealed record Ownership(int Uid, int Gid, string Mode)
{
    /// <summary>Null unless the text is exactly a uid, a gid and an octal mode.</summary>
    public static Ownership? Parse(string text)
    {
        var fields = text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fields.Length == 3
            && int.TryParse(fields[0], NumberStyles.None, CultureInfo.InvariantCulture, out var uid)
            && int.TryParse(fields[1], NumberStyles.None, CultureInfo.InvariantCulture, out var gid)
            && fields[2].All(digit => digit is >= '0' and <= '7')
                ? new Ownership(uid, gid, fields[2])
                : null;
    }
}

/// <summary>What a container path names before a write: a directory, an existing file, nothing, or unknown.</summary>
public enum ContainerWriteTarget
{
    Unknown,
    Directory,
    File,
    Absent,
}

/// <summary>Reads the write probe's answer: <c>directory</c>, the file's <c>uid gid mode</c>, or <c>absent</c>.</summary>
public static class ContainerWriteProbe
{
    public static (ContainerWriteTarget Kind, Ownership? Existing) Classify(string output) => output switch
    {
        "directory" => (ContainerWriteTarget.Directory, null),
        "absent" => (ContainerWriteTarget.Absent, null),
        _ => Ownership.Parse(output) is { } existing ? (ContainerWriteTarget.File, existing) : (ContainerWriteTarget.Unknown, null),
    };
}
