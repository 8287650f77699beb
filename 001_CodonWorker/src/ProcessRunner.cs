using System.Diagnostics;

namespace Codon.Worker;

/// <summary>
/// Runs a process and captures its output without invoking a shell.
/// </summary>
public static class ProcessRunner
{
    /// <summary>
    /// The variables a command run with an isolated environment keeps from the
    /// worker's environment. Everything else stays behind.
    /// </summary>
    private static readonly string[] EnvironmentAllowlist =
    [
        "PATH", "HOME", "LANG", "LC_ALL", "LC_CTYPE", "USER", "LOGNAME", "SHELL", "TERM", "TMPDIR",
        "XDG_DATA_HOME", "XDG_CONFIG_HOME", "XDG_CACHE_HOME", "XDG_RUNTIME_DIR",
        "http_proxy", "https_proxy", "no_proxy", "HTTP_PROXY", "HTTPS_PROXY", "NO_PROXY",
    ];

    /// <summary>
    /// Output is stdout followed by stderr, not interleaved, and then trimmed. A timeout returns
    /// exit code -1 with the partial output, while cancellation by the caller kills the process and
    /// rethrows.
    /// </summary>
    public static async Task<ProcessResult> RunAsync(
        string file,
        IReadOnlyList<string> arguments,
        CancellationToken cancellationToken,
        TimeSpan? timeout = null,
        string? workingDirectory = null,
        IReadOnlyList<(string Key, string Value)>? environment = null,
        bool isolateEnvironment = false)
    {
        // Redirecting output requires UseShellExecute to be false, which also means no shell
        // interprets the arguments.
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo(file)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            },
        };
        if (!string.IsNullOrEmpty(workingDirectory))
        {
            process.StartInfo.WorkingDirectory = workingDirectory;
        }

        if (isolateEnvironment)
        {
            // Start from the worker's own environment emptied, keeping only the
            // inheritable values a tool needs to locate itself and behave sanely.
            var kept = EnvironmentAllowlist
                .Select(key => (Key: key, Value: Environment.GetEnvironmentVariable(key)))
                .Where(pair => pair.Value is not null)
                .ToList();
            // Variables the worker lacks are skipped rather than set to empty.
            process.StartInfo.Environment.Clear();
            foreach (var (key, value) in kept)
            {
                process.StartInfo.Environment[key] = value!;
            }
        }

        // These are applied after isolation, so they survive it and override any allowlisted value
        // with the same key.
        if (environment is not null)
        {
            foreach (var (key, value) in environment)
            {
                process.StartInfo.Environment[key] = value;
            }
        }

        // ArgumentList passes each argument intact, so spaces or quotes need no escaping.
        foreach (var argument in arguments)
        {
            process.StartInfo.ArgumentList.Add(argument);
        }

        process.Start();
        // Reading starts before the wait so that a full pipe cannot stall the child process.
        var stdout = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var stderr = process.StandardError.ReadToEndAsync(cancellationToken);

        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        if (timeout is { } limit)
        {
            timeoutCts.CancelAfter(limit);
        }

        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException) when (timeout is not null && !cancellationToken.IsCancellationRequested)
        {
            // The caller did not cancel — this was the time budget — so kill the
            // process tree and hand back what it had printed, typed as a timeout
            // rather than as a cancelled run.
            TryKill(process);
            var partial = (await stdout + await stderr).Trim();
            return new ProcessResult(
                -1,
                $"{partial}\n[timed out after {timeout.Value.TotalMinutes:0} min and was killed]".Trim());
        }
        catch (OperationCanceledException)
        {
            TryKill(process);
            throw;
        }

        var output = (await stdout + await stderr).Trim();
        return new ProcessResult(process.ExitCode, output);
    }

    public static string ShellQuote(string value)
    {
        // Closes the quote, adds an escaped quote, then reopens it. For example, it's becomes
        // 'it'\''s'.
        return "'" + value.Replace("'", "'\\''") + "'";
    }

    private static void TryKill(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
            }
        }
        catch (InvalidOperationException)
        {
            // The process exited between the check and the kill.
        }
    }
}
