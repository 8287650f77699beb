using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// <c>docker exec</c> inside the job container, with one recovery step for the one failure that
/// cancel-and-redo repairs: the container was left stopped (a resume, a host restart, an OOM kill).
/// The agent's whole file-and-shell vocabulary runs through here, so the restart happens in a single
/// place instead of in every tool — and it happens on the <b>exec</b> failure, not earlier, because a
/// running container's inspect state says "running" while its exec namespaces are gone and no such
/// inspect-time check could ever fire.
/// </summary>
internal static class ContainerExec
{
    /// <param name="run">
    /// ProcessRunner.RunAsync, injectable so the recovery decisions are tested without a daemon. The
    /// re-exec runs with the caller's own timeout; null leaves it uncapped.
    /// </param>
    public static async Task<ProcessResult> ExecAsync(
        string container, string file, IReadOnlyList<string> args,
        TimeSpan? timeout, TimeSpan commandTimeout,
        Func<string, IReadOnlyList<string>, CancellationToken, TimeSpan?, Task<ProcessResult>> run,
        CancellationToken cancellationToken)
    {
        // The first exec runs under the caller's timeout, and a null timeout leaves it uncapped.
        // Recovery, by contrast, is bounded by the worker's command timeout.
        var first = await run("docker", ExecArguments(container, file, args), cancellationToken, timeout);
        // A command that ran and exited non-zero is returned untouched. Only the daemon's
        // stopped-or-gone signature starts recovery, so an ordinary failing build is never re-run.
        if (first.Ok || !IsContainerGone(first)) return first;

        // Exit code 125 below follows Docker's convention for a failure of docker itself, not of
        // the command. The start uses commandTimeout because it is worker housekeeping, not the
        // agent's command.
        var start = await run("docker", ["start", container], cancellationToken, commandTimeout);
        if (!start.Ok)
            return new ProcessResult(125,
                $"Container {container} is unavailable: the command failed to exec because the container is stopped or gone, " +
                $"and the recovery attempt (exec → start → re-exec) stopped at the start step.\n" +
                $"docker start said:\n{OutputCap.Cap(start.Output)}\n" +
                $"Recreate the sandbox with the recreate_sandbox tool — it rebuilds from {Sandbox.Dockerfile}, " +
                $"or from the project's sandbox image when the repository has no dockerfile.");

        // Exactly one re-exec, with no loop. A container that stops again surfaces as an error
        // instead of being restarted forever.
        var second = await run("docker", ExecArguments(container, file, args), cancellationToken, timeout);
        // A non-zero exit from the command itself is a normal result here. Only the same
        // stopped-or-gone signature counts as a failed recovery.
        if (IsContainerGone(second))
            return new ProcessResult(125,
                $"Container {container} is unavailable: it was started, but the command still failed to exec.\n" +
                $"The re-exec said:\n{OutputCap.Cap(second.Output)}\n" +
                $"Recreate the sandbox with the recreate_sandbox tool — it rebuilds from {Sandbox.Dockerfile}, " +
                $"or from the project's sandbox image when the repository has no dockerfile.");

        // The command's own exit code and output pass through, plus a note that a restart
        // happened.
        return new ProcessResult(second.ExitCode, second.Output,
            "Container " + container + " had stopped; it was restarted and the command re-ran.");
    }

    /// <summary>
    /// Docker's exec failures when the container is stopped or gone: the daemon's error prefix
    /// together with either <c>is not running</c> or <c>No such container</c>.
    /// </summary>
    public static bool IsContainerGone(ProcessResult result) =>
        !result.Ok
        && result.Output.Contains("Error response from daemon", StringComparison.Ordinal)
        && (result.Output.Contains("is not running", StringComparison.Ordinal)
            || result.Output.Contains("No such container", StringComparison.Ordinal));

    private static string[] ExecArguments(string container, string file, IReadOnlyList<string> args)
    {
        var all = new List<string> { "exec", container, file };
        all.AddRange(args);
        return [.. all];
    }
}
