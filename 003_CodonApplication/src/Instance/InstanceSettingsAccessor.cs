using System.Text.Json;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Security;
using Codon.Application.Storage;
using Codon.Domain.Delivery;
using Codon.Domain.Instance;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Codon.Application.Instance;

/// <summary>
/// Canonical settings endpoint. Backend services depend on this — never on <c>IOptions</c>,
/// <c>IOptionsSnapshot</c> or <c>IOptionsMonitor</c> — so every run sees the same effective
/// configuration, and a settings change takes effect on the next run without a restart.
///
/// The database row is the source of truth; this caches the combined view (including the
/// *unprotected* secret fields) and drops it on <see cref="Invalidate"/>. Bootstrap
/// configuration backs any setting that has never been saved.
/// </summary>
public sealed class InstanceSettingsAccessor : IInstanceSettingsAccessor, IAsyncDisposable
{
    private readonly IServiceScopeFactory _scopes;
    private readonly IOptions<CopilotAgentOptions> _ai;
    private readonly IOptions<DeliveryOptions> _delivery;
    private readonly IOptions<ReportToolOptions> _reportTool;
    private readonly IOptions<TelemetryOptions> _telemetry;
    private readonly IOptions<StorageOptions> _storage;
    private readonly IOptions<RepositoryOptions> _repository;
    private readonly ISecretProtector _protector;

    /// <summary>
    /// One permit gives mutual exclusion between LoadAsync and Invalidate. The semaphore is not
    /// reentrant, so nothing may call LoadAsync or Invalidate while already holding it, or the call
    /// blocks forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private InstanceSettings? _settings;
    private string? _apiKey;
    private string? _githubToken;
    private string? _helperSecret;
    /// <summary>
    /// Kept apart from _settings because a missing row is a valid cached result. Null _settings
    /// with _loaded true means "never saved", so every getter falls back to bootstrap without
    /// re-querying.
    /// </summary>
    private bool _loaded;

    public InstanceSettingsAccessor(
        IServiceScopeFactory scopes,
        IOptions<CopilotAgentOptions> ai,
        IOptions<DeliveryOptions> delivery,
        IOptions<ReportToolOptions> reportTool,
        IOptions<TelemetryOptions> telemetry,
        IOptions<StorageOptions> storage,
        IOptions<RepositoryOptions> repository,
        ISecretProtector protector)
    {
        _scopes = scopes;
        _ai = ai;
        _delivery = delivery;
        _reportTool = reportTool;
        _telemetry = telemetry;
        _storage = storage;
        _repository = repository;
        _protector = protector;
    }

    /// <summary>
    /// Effective AI settings. The API key and <c>GitHubToken</c> come from the unprotected
    /// stored secrets, falling back to the bootstrap values.
    /// </summary>
    public async Task<CopilotAgentOptions> GetAiAsync(CancellationToken cancellationToken = default)
    {
        var (settings, apiKey, githubToken, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // Each property falls back on its own, so a row with some null columns yields a mix of
        // stored and bootstrap values. ApiKey and GitHubToken use the decrypted copies, never the
        // row's ciphertext columns.
        var b = _ai.Value;
        return new CopilotAgentOptions
        {
            ProviderType = settings?.ProviderType ?? b.ProviderType,
            WireApi = settings?.WireApi ?? b.WireApi,
            BaseUrl = settings?.BaseUrl ?? b.BaseUrl,
            ApiKey = apiKey ?? b.ApiKey,
            Model = settings?.Model ?? b.Model,
            UseLoggedInUser = settings?.UseLoggedInUser ?? b.UseLoggedInUser,
            BaseDirectory = settings?.BaseDirectory ?? b.BaseDirectory,
            MaxConcurrentRuns = settings?.MaxConcurrentRuns ?? b.MaxConcurrentRuns,
            GitHubToken = githubToken ?? b.GitHubToken,
            VisionEnabled = settings?.VisionEnabled ?? b.VisionEnabled,
            MaxImages = settings?.MaxImages ?? b.MaxImages
        };
    }

    /// <summary>
    /// The resolved model id for a reviewer or QA role, routed from the stored settings
    /// with the bootstrap <c>Model</c> as the fallback.
    /// </summary>
    public async Task<string> GetRoleModelAsync(ModelRole role, CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        // The fallback handed to routing is the bootstrap Model, while the stored row is passed
        // alongside it.
        return RoleModelRouting.Resolve(role, settings, _ai.Value.Model);
    }

    /// <inheritdoc />
    public async Task<string> GetJobModelAsync(JobKind kind, JobPhase phase, ProjectSettings? project, string? jobOverride = null, CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return RoleModelRouting.ResolveJob(kind, phase, project, settings, _ai.Value.Model, jobOverride);
    }

    /// <summary>
    /// Effective delivery settings.
    /// </summary>
    public async Task<DeliveryOptions> GetDeliveryAsync(CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var bootstrap = _delivery.Value;
        return new DeliveryOptions
        {
            CommitName = settings?.CommitName ?? bootstrap.CommitName,
            CommitEmail = settings?.CommitEmail ?? bootstrap.CommitEmail,
            DefaultMaxParallelJobs = settings?.DefaultMaxParallelJobs ?? bootstrap.DefaultMaxParallelJobs,
            DefaultMaxReviewRounds = settings?.DefaultMaxReviewRounds ?? bootstrap.DefaultMaxReviewRounds,
            DefaultMaxQaRounds = settings?.DefaultMaxQaRounds ?? bootstrap.DefaultMaxQaRounds,
            DefaultItemTokenBudget = settings?.DefaultItemTokenBudget ?? bootstrap.DefaultItemTokenBudget,
            DefaultReviewTokenBudget = bootstrap.DefaultReviewTokenBudget,
            DefaultMilestoneTokenBudget = settings?.DefaultMilestoneTokenBudget ?? bootstrap.DefaultMilestoneTokenBudget,
            MaxAttempts = settings?.MaxAttempts ?? bootstrap.MaxAttempts,
            RetryDelay = settings?.RetryDelay ?? bootstrap.RetryDelay,
            PublicBaseUrl = settings?.PublicBaseUrl ?? bootstrap.PublicBaseUrl,
            PublicGrpcUrl = settings?.PublicGrpcUrl ?? bootstrap.PublicGrpcUrl
        };
    }

    /// <summary>Effective report tool settings.</summary>
    public async Task<ReportToolOptions> GetReportToolAsync(CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return new ReportToolOptions { Enabled = settings?.ReportToolEnabled ?? _reportTool.Value.Enabled };
    }

    /// <summary>Effective telemetry settings.</summary>
    public async Task<TelemetryOptions> GetTelemetryAsync(CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var bootstrap = _telemetry.Value;
        return new TelemetryOptions
        {
            JobEventCap = settings?.JobEventCap ?? bootstrap.JobEventCap,
            RunEventCap = settings?.RunEventCap ?? bootstrap.RunEventCap,
            RetentionDays = settings?.TelemetryRetentionDays ?? bootstrap.RetentionDays
        };
    }

    /// <summary>
    /// Effective storage settings, each resolved as <c>Settings ?? Options</c>.
    /// </summary>
    public async Task<StorageOptions> GetStorageAsync(CancellationToken cancellationToken = default)
    {
        var (settings, _, _, helperSecret) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var bootstrap = _storage.Value;

        // Monitoring thresholds, switches and the helper URL are plain columns, read
        // back in the loaded row. Only the shared secret is encrypted at rest, so it
        // comes from the unprotected copy the accessor keeps alongside the row —
        // reading settings.HelperSecret here would hand out its stored *ciphertext*.
        return new StorageOptions
        {
            LowDiskFreePercent = settings?.LowDiskFreePercent ?? bootstrap.LowDiskFreePercent,
            CriticalDiskFreePercent = settings?.CriticalDiskFreePercent ?? bootstrap.CriticalDiskFreePercent,
            WorkerLowDiskFreePercent = settings?.WorkerLowDiskFreePercent ?? bootstrap.WorkerLowDiskFreePercent,
            WorkerCriticalDiskFreePercent = settings?.WorkerCriticalDiskFreePercent ?? bootstrap.WorkerCriticalDiskFreePercent,
            BuildCacheReclaimEnabled = settings?.BuildCacheReclaimEnabled ?? bootstrap.BuildCacheReclaimEnabled,
            DanglingImageReclaimEnabled = settings?.DanglingImageReclaimEnabled ?? bootstrap.DanglingImageReclaimEnabled,
            CodonImageReclaimEnabled = settings?.CodonImageReclaimEnabled ?? bootstrap.CodonImageReclaimEnabled,
            ContainerLogReclaimEnabled = settings?.ContainerLogReclaimEnabled ?? bootstrap.ContainerLogReclaimEnabled,
            StoppedContainerReclaimEnabled = settings?.StoppedContainerReclaimEnabled ?? bootstrap.StoppedContainerReclaimEnabled,
            HelperUrl = settings?.HelperUrl ?? bootstrap.HelperUrl,
            HelperSecret = helperSecret ?? bootstrap.HelperSecret,
            WorkerReclaimIntervalSeconds = settings?.WorkerReclaimInterval is { } interval
                ? (int)interval.TotalSeconds
                : bootstrap.WorkerReclaimIntervalSeconds
        };
    }

    /// <summary>Effective repository-provider settings.</summary>
    public async Task<RepositoryOptions> GetRepositoryAsync(CancellationToken cancellationToken = default)
    {
        var (settings, _, _, _) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        var bootstrap = _repository.Value;
        return new RepositoryOptions
        {
            ProviderTimeoutSeconds = settings?.RepositoryProviderTimeoutSeconds ?? bootstrap.ProviderTimeoutSeconds,
            CacheMaxEntries = settings?.RepositoryCacheMaxEntries ?? bootstrap.CacheMaxEntries,
            CacheMaxBytes = settings?.RepositoryCacheMaxBytes ?? bootstrap.CacheMaxBytes,
            CacheTtlSeconds = settings?.RepositoryCacheTtlSeconds ?? bootstrap.CacheTtlSeconds,
            RefTtlSeconds = settings?.RepositoryRefTtlSeconds ?? bootstrap.RefTtlSeconds
        };
    }

    /// <summary>Drops the cached view. The next accessor call re-reads the row.</summary>
    public void Invalidate()
    {
        // Takes the same gate as LoadAsync, so a load already in progress finishes before the
        // fields are cleared and can't repopulate them afterwards. This blocks the calling thread
        // while a load holds the gate.
        _gate.Wait();
        try
        {
            // Clearing _loaded is what forces the re-read. Nulling the secret fields drops the
            // accessor's references to the plaintext copies.
            _loaded = false;
            _settings = null;
            _apiKey = null;
            _githubToken = null;
            _helperSecret = null;
        }
        finally
        {
            _gate.Release();
        }
    }

    public ValueTask DisposeAsync()
    {
        // Any LoadAsync or Invalidate call after this throws ObjectDisposedException from the
        // semaphore.
        _gate.Dispose();
        return ValueTask.CompletedTask;
    }

    private async Task<T> ResolveAsync<T>(Func<InstanceSettings?, string?, string?, string?, T> resolve, CancellationToken cancellationToken)
    {
        var (settings, apiKey, githubToken, helperSecret) = await LoadAsync(cancellationToken).ConfigureAwait(false);
        return resolve(settings, apiKey, githubToken, helperSecret);
    }

    private async Task<(InstanceSettings? Settings, string? ApiKey, string? GitHubToken, string? HelperSecret)> LoadAsync(CancellationToken cancellationToken)
    {
        // Awaited outside the try, so a cancelled wait throws without reaching the finally and
        // never releases a permit it doesn't hold.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Concurrent first callers queue on the gate, so the row is read and decrypted once.
            // Later callers see _loaded set and reuse the cached values.
            if (!_loaded)
            {
                // A transient scope rather than a constructor-injected repository: this
                // singleton serves hosted services running for the lifetime of the
                // process, and holding a scoped provider as a dependency would pin its
                // DbContext for good.
                using var scope = _scopes.CreateScope();
                var settings = await scope.ServiceProvider.GetRequiredService<IInstanceSettingsRepository>()
                    .GetAsync(cancellationToken).ConfigureAwait(false);

                _settings = settings;
                // Each secret is decrypted once per load, and the plaintext stays in memory until
                // Invalidate. A null column stays null so the getters fall through to the
                // bootstrap secret.
                _apiKey = settings?.ApiKey is null ? null : _protector.Unprotect(settings.ApiKey);
                _githubToken = settings?.GitHubToken is null ? null : _protector.Unprotect(settings.GitHubToken);
                _helperSecret = settings?.HelperSecret is null ? null : _protector.Unprotect(settings.HelperSecret);
                // Set last on purpose. If the repository read or any Unprotect call throws,
                // _loaded stays false and the next call retries the whole load instead of serving
                // a half-filled cache.
                _loaded = true;
            }

            // Every caller gets the same cached values until Invalidate runs.
            return (_settings, _apiKey, _githubToken, _helperSecret);
        }
        finally
        {
            _gate.Release();
        }
    }
}
