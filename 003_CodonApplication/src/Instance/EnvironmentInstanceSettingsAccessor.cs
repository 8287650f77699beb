/*
 * Serves the instance settings contract from bound configuration alone. The AI, storage and
 * repository sections come from injected IOptions values, while delivery, report-tool and
 * telemetry settings are new default instances on every call. Model lookups give the routing
 * helper a null settings argument plus the configured AI model, so no stored instance settings
 * take part in role or job routing. Every method completes synchronously through Task.FromResult.
 */
using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Storage;
using Codon.Domain.Delivery;
using Microsoft.Extensions.Options;

namespace Codon.Application.Instance;

/// <summary>
/// Reads the active instance settings straight from the environment/config
/// snapshot. <see cref="Invalidate"/> is a no-op.
/// </summary>
public sealed class EnvironmentInstanceSettingsAccessor : IInstanceSettingsAccessor
{
    private readonly IOptions<CopilotAgentOptions> _ai;
    private readonly IOptions<StorageOptions> _storage;
    private readonly IOptions<RepositoryOptions> _repository;

    public EnvironmentInstanceSettingsAccessor(
        IOptions<CopilotAgentOptions> ai,
        IOptions<StorageOptions> storage,
        IOptions<RepositoryOptions> repository)
    {
        _ai = ai;
        _storage = storage;
        _repository = repository;
    }

    public Task<CopilotAgentOptions> GetAiAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_ai.Value);

    /// <summary>
    /// Only the AI section's Model feeds routing here; storage and repository options play no part
    /// in choosing a model.
    /// </summary>
    public Task<string?> GetRoleModelAsync(ModelRole role, CancellationToken cancellationToken = default) =>
        Task.FromResult(RoleModelRouting.Resolve(role, settings: null, _ai.Value.Model));

    public Task<string?> GetJobModelAsync(
        JobKind kind,
        JobPhase phase,
        ProjectSettings project,
        string? jobOverride = null,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(RoleModelRouting.ResolveJob(kind, phase, project, settings: null, _ai.Value.Model, jobOverride));

    /// <summary>
    /// Built fresh on each call rather than read from configuration, so a caller that mutates the
    /// result changes nothing another caller sees.
    /// </summary>
    public Task<DeliveryOptions> GetDeliveryAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new DeliveryOptions());

    public Task<ReportToolOptions> GetReportToolAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new ReportToolOptions());

    public Task<TelemetryOptions> GetTelemetryAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new TelemetryOptions());

    public Task<StorageOptions> GetStorageAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_storage.Value);

    public Task<RepositoryOptions> GetRepositoryAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(_repository.Value);

    public void Invalidate()
    {
    }
}
