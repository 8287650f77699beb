using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// Where the agent's file tools and shell run (docs/ROADMAP.md#native-local-execution, ExecutionMode):
/// inside the job's Docker container, or directly on the host machine. The provider and the terminal
/// tools call only this interface — the container-specific mechanics (`docker cp`, recreate_sandbox,
/// the docker_status inspect) hide in <see cref="DockerExecutionBackend"/> and exist only there.
/// </summary>
public interface IExecutionBackend
{
    /// <summary>Working directory of the backend's shells: the container root or the local checkout.</summary>
    string WorkDir { get; }

    /// <summary>Host path of the project checkout — the local checkout for native mode, the
    /// worker's workspace bind for container mode (recreate_sandbox's rebuild context).</summary>
    string HostWorkDir { get; }

    /// <summary>Directory holding the background terminals' output, exit-code and pid files.</summary>
    string TerminalDir { get; }

    /// <summary>The container backend — precisely the only backend the recreate tools exist for.</summary>
    bool IsContainer { get; }

    /// <summary>Shell flags placing <c>bash -&lt;flags&gt; &lt;command&gt;</c>: a login shell in the
    /// container, a plain shell on the host (no profile — it re-sourcing the user's PATH or history
    /// is exactly the host coupling native mode exists to avoid).</summary>
    string ShellFlags { get; }

    /// <summary>The container's holes are the container's problem, not the broker's.</summary>
    HostAccess HostAccess { get; }

    /// <summary>Fragment for the bash tool description and terminal error text.</summary>
    string EnvironmentPhrase { get; }

    /// <summary>The system-prompt section describing this execution environment: where the agent
    /// lives, how its paths resolve, and how it reaches shells and background terminals.</summary>
    string EnvironmentPrompt { get; }

    /// <summary>The system-prompt section about the environment's toolchain provisioning — only
    /// included when the backend is a container (<see cref="IsContainer"/>).</summary>
    string SandboxPrompt { get; }

    /// <returns>Diagnostic only (the sandbox fell back to the default image): the error is posted as
    /// the starting status and also recorded on the Start operation for the transcript.</returns>
    Task<string?> PrepareAsync(AssignJob job, JobReporter? reporter, CancellationToken ct);

    /// <param name="preserveWorkspace">A definitive answer is delivered next: the files must outlive
    /// the worker so the answer can be produced from them. False on every failure path, which leaves
    /// no other chance to delete.</param>
    Task CleanupAsync(bool preserveWorkspace, CancellationToken ct = default);

    /// <summary>
    /// Runs one program with separate arguments; no shell is involved unless file is one. With a
    /// null timeout the container backend leaves the exec uncapped, while the native backend
    /// applies the worker's command timeout instead. Stopped-container and exit failures come back
    /// inside the ProcessResult with a non-zero code rather than as exceptions, so callers check Ok
    /// and Output. In the container, a single restart-and-retry may already have happened before
    /// the result is returned.
    /// </summary>
    Task<ProcessResult> ExecAsync(string file, IReadOnlyList<string> args, CancellationToken ct, TimeSpan? timeout = null);

    /// <summary>Resolves a path in the environment (absolute, or relative to <see cref="WorkDir"/>)
    /// to the host path of the same file; null when the environment path has no host counterpart.</summary>
    string? HostPath(string environmentPath);

    /// <summary>Writes one file at an environment path, creating missing parent directories. Null on
    /// success; otherwise the failure message the file tools return verbatim.</summary>
    Task<string?> WriteTextAsync(string environmentPath, string content, CancellationToken ct);

    /// <summary>The bytes of one file at an environment path; null when it cannot be read (callers
    /// that must report the missing file check existence first).</summary>
    Task<byte[]?> CopyOutAsync(string environmentPath, CancellationToken ct);
}
