using Codon.Worker.Contracts;

namespace Codon.Worker;

/// <summary>
/// The resolved execution mode and the backend factory. `ExecutionMode` is optional on the
/// assignment wire (§12.8): an unknown, missing or blank value falls back to the worker's configured
/// mode, so old orchestrators and direct fixtures keep the boot-time behaviour.
/// </summary>
public static class ExecutionBackend
{
    /// <summary>
    /// A null, blank or unrecognised value fails TryParse and uses the worker's mode. Case is
    /// ignored, so "native" selects Native.
    /// </summary>
    public static ExecutionMode Resolve(AssignJob job, WorkerOptions options) =>
        Enum.TryParse<ExecutionMode>(job.ExecutionMode, ignoreCase: true, out var mode) ? mode : options.ExecutionMode;

    public static IExecutionBackend Create(ExecutionMode mode, string jobId, string container, string workspace,
        WorkerOptions options, IReadOnlyList<Variable> environment, HostAccess hostAccess,
        ResourceLedger? ledger = null)
    {
        // Any mode other than Native gets the container backend. jobId is used only by Native, and
        // the ledger only by Docker.
        IExecutionBackend backend = mode == ExecutionMode.Native
            ? new NativeExecutionBackend(jobId, workspace, options, environment, hostAccess)
            : new DockerExecutionBackend(container, workspace, options, environment, ledger);
        return backend;
    }
}
