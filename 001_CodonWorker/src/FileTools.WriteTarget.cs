namespace Codon.Worker;

public sealed partial class FileTools
{
    /// <summary>
    /// Writes the whole file by one route: straight into the host checkout when the path has a host
    /// counterpart in the workspace, otherwise through the backend. A host file that exists is probed
    /// for write access first, so a denial is explained with its ownership before anything is
    /// written. <c>ViaBackend</c> tells the verification which route to read back through.
    /// </summary>
    private async Task<(string? Failure, bool ViaBackend)> WriteTargetAsync(string containerPath, string? hostPath, string content, CancellationToken cancellationToken)
    {
        if (hostPath is null)
        {
            return (await _backend.WriteTextAsync(containerPath, content, cancellationToken), true);
        }

        try
        {
            if (File.Exists(hostPath))
            {
                ProbeWritable(hostPath);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(hostPath)!);
            await File.WriteAllTextAsync(hostPath, content, cancellationToken);
            return (null, false);
        }
        catch (Exception exception) when (IsIoException(exception))
        {
            return (await WriteFailureMessageAsync(containerPath, hostPath, exception, cancellationToken), false);
        }
    }
}
