using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Storage;
using Codon.Domain.Delivery;

namespace Codon.Application.Instance;

/// <summary>The consumer seam for instance behaviour settings: every host reads configuration through
/// here — never <see cref="Microsoft.Extensions.Options.IOptions{TOptions}"/> — and the instance-settings
/// controller calls <see cref="Invalidate"/> after every save so the next read reflects it.</summary>
public interface IInstanceSettingsAccessor
{
    /// <summary>The connection and authentication subset (<see cref="InstanceSettingSections.Ai"/>).
    /// Also resolves the named Copilot provider entries the routing table refers to.</summary>
    Task<CopilotAgentOptions> GetAiAsync(CancellationToken cancellationToken = default);

    /// <summary>The role's global model (<see cref="InstanceSettingSections.ModelRouting"/>), or
    /// <c>null</c> when the role has none. The resolution chain stops here.</summary>
    Task<string?> GetRoleModelAsync(ModelRole role, CancellationToken cancellationToken = default);

    /// <summary>The effective model for one job: the project override when non-blank (the
    /// routing-weakening guard), else the job's own override, else the phase → role default, else the
    /// role's global model, else <c>null</c> — the agent's built-in choice. Only Copilot phases route
    /// through it.</summary>
    Task<string?> GetJobModelAsync(JobKind kind, JobPhase phase, ProjectSettings project, string? jobOverride = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each section getter reads through the cache that Invalidate drops. After a save, a read sees
    /// the new value only once the controller has invalidated.
    /// </summary>
    Task<DeliveryOptions> GetDeliveryAsync(CancellationToken cancellationToken = default);

    Task<ReportToolOptions> GetReportToolAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// This is the policy object that ITelemetryRetentionRepository.EnforceAsync applies, so
    /// retention follows the stored telemetry settings.
    /// </summary>
    Task<TelemetryOptions> GetTelemetryAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The Storage section: where the activity archive lives and the size cap the daily sweep holds
    /// it to.
    /// </summary>
    Task<StorageOptions> GetStorageAsync(CancellationToken cancellationToken = default);

    Task<RepositoryOptions> GetRepositoryAsync(CancellationToken cancellationToken = default);

    /// <summary>Drops the cached values; the next read reloads.</summary>
    void Invalidate();
}
