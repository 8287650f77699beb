using Codon.Contracts.Delivery;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

/// <summary>
/// Decides how one project run executes. A run with a local checkout path goes to its
/// starter's present native runtime when that runtime can run the job; every other run
/// goes through the coordinator worker pool.
/// </summary>
public static class ExecutorRouting
{
    /// <summary>How stale a runtime heartbeat may be and still count as present.</summary>
    public static readonly TimeSpan PresenceWindow = TimeSpan.FromSeconds(45);

    public static bool IsResident(WorkerPresence presence, DateTimeOffset now)
    {
        // A heartbeat exactly 45 seconds old still counts, and so does one stamped later than now.
        return now - presence.LastHeartbeatAt <= PresenceWindow;
    }

    /// <summary>
    /// A run's native runtime candidate must be one the run's starter is running for that
    /// same run's selected project: a starter with a different project selected must not
    /// capture the run, since its runtime serves a checkout of the wrong repository.
    /// </summary>
    public static bool IsStarterRuntimeForRun(DevelopmentRun run, WorkerPresence presence, DateTimeOffset now) =>
        presence.OwnerExternalId is not null
        && IsResident(presence, now)
        && string.Equals(presence.OwnerExternalId, run.StartedByExternalId, StringComparison.Ordinal)
        && string.Equals(presence.ServedProjectId, run.ProjectId.Value, StringComparison.Ordinal);

    /// <summary>
    /// Picks the starter runtime for the run: the newest matching heartbeat wins and the
    /// worker id breaks ties.
    /// </summary>
    public static WorkerPresence? SelectStarterRuntime(
        DevelopmentRun run,
        IEnumerable<WorkerPresence> presences,
        DateTimeOffset now) =>
        presences
            .Where(presence => IsStarterRuntimeForRun(run, presence, now))
            .OrderByDescending(presence => presence.LastHeartbeatAt)
            .ThenBy(presence => presence.WorkerId.Value)
            .FirstOrDefault();

    /// <summary>Picks the executor for one project run; pure so tests pin every branch.</summary>
    public static RunExecutorKind DecideExecutor(
        DevelopmentRun run,
        IEnumerable<WorkerPresence> presences,
        bool desktopEnvironment,
        bool browserAutomation,
        DateTimeOffset now)
    {
        // A run without a local checkout path never goes native, whatever runtimes are present.
        if (run.LocalCheckoutPath.Length > 0)
        {
            var runtime = SelectStarterRuntime(run, presences, now);
            // The requirement is native, so CanRunJob refuses it whenever desktop or browser
            // automation is requested. Such runs always fall back to the pool, even when the
            // starter's runtime is present.
            if (runtime is not null
                && CanRunJob(runtime, new JobRequirement(NativeExecution: true, desktopEnvironment, browserAutomation)))
            {
                return RunExecutorKind.Native;
            }
        }

        return RunExecutorKind.Pool;
    }

    /// <summary>
    /// Whether a runtime's reported capabilities satisfy the requirement: a native job needs
    /// the native backend and no container features; a container-feature job needs the
    /// container backend with container features.
    /// </summary>
    public static bool CanRunJob(WorkerPresence presence, JobRequirement requirement)
    {
        var capabilities = presence.Capabilities;
        // With no reported capabilities, or an empty backend list, the runtime can run nothing,
        // not even a job with no requirements.
        if (capabilities is null || capabilities.Backends.Count == 0)
        {
            return false;
        }

        if (requirement.NativeExecution)
        {
            return capabilities.Backends.Contains(WorkerExecutionBackend.Native) && !requirement.RequiresContainerFeatures;
        }

        // A non-native job that needs no container features passes on any backend. One that needs
        // them requires both the ContainerFeatures flag and the Container backend.
        return !requirement.RequiresContainerFeatures
               || (capabilities.ContainerFeatures && capabilities.Backends.Contains(WorkerExecutionBackend.Docker));
    }

    /// <summary>
    /// Native runs are pinned to their starter's own runtime; pool runs to worker nodes that
    /// have no owner.
    /// </summary>
    public static bool WorkerSuitsRun(
        DevelopmentRun run,
        RunExecutorKind executor,
        WorkerPresence presence,
        WorkerNode worker,
        DateTimeOffset now) =>
        executor == RunExecutorKind.Native
            ? IsStarterRuntimeForRun(run, presence, now)
            : worker.OwnerExternalId is null;
}
