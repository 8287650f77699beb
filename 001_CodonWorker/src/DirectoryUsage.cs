namespace Codon.Worker;

/// <summary>Byte size of a directory tree, tolerating files that vanish or resist being
/// read while the walk runs — a workspace belongs to a live job.</summary>
public static class DirectoryUsage
{
    public static long Bytes(string path)
    {
        if (!Directory.Exists(path))
        {
            return 0;
        }

        long bytes = 0;
        // A file deleted mid-walk throws here; any such failure ends the walk and returns the
        // bytes counted so far.
        try
        {
            foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                bytes += new FileInfo(file).Length;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }

        return bytes;
    }
}
