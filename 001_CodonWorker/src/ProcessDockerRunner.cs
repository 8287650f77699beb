/*
 * Runs the docker CLI through ProcessRunner with a ten-minute limit, and turns a failure to start
 * it into a result instead of an exception.
 */
using System.ComponentModel;

namespace Codon.Worker;

public sealed class ProcessDockerRunner : IDockerRunner
{
    public async Task<ProcessResult> RunAsync(IReadOnlyList<string> arguments, CancellationToken cancellationToken)
    {
        try
        {
            return await ProcessRunner.RunAsync("docker", arguments, cancellationToken, TimeSpan.FromMinutes(10));
        }
        catch (Exception exception) when (exception is IOException or Win32Exception)
        {
            // Exit code -1 lets callers handle a missing docker binary like a failed command,
            // while other exceptions, including cancellation, still propagate.
            return new ProcessResult(-1, "docker CLI not available", null);
        }
    }
}
