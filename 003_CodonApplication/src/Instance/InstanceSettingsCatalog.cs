/*
 * Builds one field descriptor for each instance setting and uses them both to describe the
 * settings and to write submitted JSON values onto an InstanceSettings row. The constructor fills
 * Fields through the Text, Secret, Flag, Number and Duration helpers, plus one inline field for a
 * long value, then indexes them by name. Each field carries a getter for the stored value, a
 * fallback that reads the bound options, and an apply delegate that converts a JsonElement and
 * calls the row's setter. Apply looks each incoming name up in that index and hands the value to
 * the matching field, so every conversion and validation rule lives in the helper that built the
 * field.
 */
using System.Globalization;
using System.Text.Json;
using Codon.Application.Agents;
using Codon.Application.Delivery;
using Codon.Application.Diagnostics;
using Codon.Application.Providers;
using Codon.Application.Security;
using Codon.Application.Storage;
using Codon.Domain.Common;
using Codon.Domain.Instance;
using Microsoft.Extensions.Options;
using Sections = Codon.Application.Instance.InstanceSettingSections;

namespace Codon.Application.Instance;

/// <summary>
/// Every instance setting the settings screen shows and saves: one field per
/// <see cref="InstanceSettings"/> setting, named after it, with the bootstrap configuration as its
/// default. Secrets are protected before they reach the row.
/// </summary>
public sealed class InstanceSettingsCatalog
{
    /// <summary>
    /// Kept for the Secret helper, which is the only instance helper; its apply delegates call
    /// Protect on this protector when a secret is saved.
    /// </summary>
    private readonly ISecretProtector _protector;
    /// <summary>
    /// Ordinal index over Fields, so lookups are case-sensitive: "ProviderType" is found and
    /// "providertype" is refused as unknown.
    /// </summary>
    private readonly Dictionary<string, InstanceSettingsField> _byName;

    /// <summary>
    /// Each fallback is a lambda over an IOptions Value, so the configured default is read when the
    /// fallback is called rather than copied here.
    /// </summary>
    public InstanceSettingsCatalog(
        IOptions<CopilotAgentOptions> ai,
        IOptions<DeliveryOptions> delivery,
        IOptions<ReportToolOptions> reportTool,
        IOptions<TelemetryOptions> telemetry,
        IOptions<StorageOptions> storage,
        IOptions<RepositoryOptions> repository,
        ISecretProtector protector)
    {
        _protector = protector;
        // The list order is the order Fields exposes, grouped by section. The seven model-routing
        // fields all fall back to the AI Model option, so an unset role model reports the instance
        // model as its default. The inline RepositoryCacheMaxBytes field repeats the Number rules
        // with TryGetInt64, so 10737418240 is accepted even though it overflows an int.
        // MaxConcurrentRuns is the only field built with RestartRequired set.
        Fields =
        [
            Text(Sections.Ai, nameof(InstanceSettings.ProviderType), "Provider type", s => s.ProviderType, () => ai.Value.ProviderType, (s, v) => s.SetProviderType(v)),
            Text(Sections.Ai, nameof(InstanceSettings.WireApi), "Wire API", s => s.WireApi, () => ai.Value.WireApi, (s, v) => s.SetWireApi(v)),
            Text(Sections.Ai, nameof(InstanceSettings.BaseUrl), "Base URL", s => s.BaseUrl, () => ai.Value.BaseUrl, (s, v) => s.SetBaseUrl(v)),
            Secret(Sections.Ai, nameof(InstanceSettings.ApiKey), "API key", s => s.ApiKey, () => ai.Value.ApiKey, (s, v) => s.SetApiKey(v)),
            Text(Sections.Ai, nameof(InstanceSettings.Model), "Model", s => s.Model, () => ai.Value.Model, (s, v) => s.SetModel(v)),
            Text(Sections.Ai, nameof(InstanceSettings.BaseDirectory), "Base directory", s => s.BaseDirectory, () => ai.Value.BaseDirectory, (s, v) => s.SetBaseDirectory(v)),
            Secret(Sections.Ai, nameof(InstanceSettings.GitHubToken), "GitHub token", s => s.GitHubToken, () => ai.Value.GitHubToken, (s, v) => s.SetGitHubToken(v)),
            Flag(Sections.Ai, nameof(InstanceSettings.UseLoggedInUser), "Use the logged-in user", s => s.UseLoggedInUser, () => ai.Value.UseLoggedInUser, (s, v) => s.SetUseLoggedInUser(v)),
            Flag(Sections.Ai, nameof(InstanceSettings.VisionEnabled), "Vision", s => s.VisionEnabled, () => ai.Value.VisionEnabled, (s, v) => s.SetVisionEnabled(v)),
            Number(Sections.Ai, nameof(InstanceSettings.MaxImages), "Max images", s => s.MaxImages, () => ai.Value.MaxImages, (s, v) => s.SetMaxImages(v)),
            // The executor sizes its run slots when it starts.
            Number(Sections.Ai, nameof(InstanceSettings.MaxConcurrentRuns), "Max concurrent runs", s => s.MaxConcurrentRuns, () => ai.Value.MaxConcurrentRuns, (s, v) => s.SetMaxConcurrentRuns(v)) with { RestartRequired = true },

            // A role without its own model runs the instance model.
            Text(Sections.ModelRouting, nameof(InstanceSettings.AssistantModel), "Assistant model", s => s.AssistantModel, () => ai.Value.Model, (s, v) => s.SetAssistantModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.CoderModel), "Coder model", s => s.CoderModel, () => ai.Value.Model, (s, v) => s.SetCoderModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.ReviewerModel), "Reviewer model", s => s.ReviewerModel, () => ai.Value.Model, (s, v) => s.SetReviewerModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.QaModel), "QA model", s => s.QaModel, () => ai.Value.Model, (s, v) => s.SetQaModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.TriageModel), "Triage model", s => s.TriageModel, () => ai.Value.Model, (s, v) => s.SetTriageModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.DocsModel), "Docs model", s => s.DocsModel, () => ai.Value.Model, (s, v) => s.SetDocsModel(v)),
            Text(Sections.ModelRouting, nameof(InstanceSettings.SpecialistModel), "Specialist model", s => s.SpecialistModel, () => ai.Value.Model, (s, v) => s.SetSpecialistModel(v)),

            Text(Sections.Delivery, nameof(InstanceSettings.CommitName), "Commit author name", s => s.CommitName, () => delivery.Value.CommitName, (s, v) => s.SetCommitName(v)),
            Text(Sections.Delivery, nameof(InstanceSettings.CommitEmail), "Commit author email", s => s.CommitEmail, () => delivery.Value.CommitEmail, (s, v) => s.SetCommitEmail(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.DefaultMaxParallelJobs), "Default max parallel jobs", s => s.DefaultMaxParallelJobs, () => delivery.Value.DefaultMaxParallelJobs, (s, v) => s.SetDefaultMaxParallelJobs(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.DefaultMaxReviewRounds), "Default max review rounds", s => s.DefaultMaxReviewRounds, () => delivery.Value.DefaultMaxReviewRounds, (s, v) => s.SetDefaultMaxReviewRounds(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.DefaultMaxQaRounds), "Default max QA rounds", s => s.DefaultMaxQaRounds, () => delivery.Value.DefaultMaxQaRounds, (s, v) => s.SetDefaultMaxQaRounds(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.DefaultItemTokenBudget), "Default item token budget", s => s.DefaultItemTokenBudget, () => delivery.Value.DefaultItemTokenBudget, (s, v) => s.SetDefaultItemTokenBudget(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.DefaultMilestoneTokenBudget), "Default milestone token budget", s => s.DefaultMilestoneTokenBudget, () => delivery.Value.DefaultMilestoneTokenBudget, (s, v) => s.SetDefaultMilestoneTokenBudget(v)),
            Number(Sections.Delivery, nameof(InstanceSettings.MaxAttempts), "Max attempts", s => s.MaxAttempts, () => delivery.Value.MaxAttempts, (s, v) => s.SetMaxAttempts(v)),
            Duration(Sections.Delivery, nameof(InstanceSettings.RetryDelay), "Retry delay", s => s.RetryDelay, () => delivery.Value.RetryDelay, (s, v) => s.SetRetryDelay(v)),
            Text(Sections.Delivery, nameof(InstanceSettings.PublicBaseUrl), "Public base URL", s => s.PublicBaseUrl, () => delivery.Value.PublicBaseUrl, (s, v) => s.SetPublicBaseUrl(v)),
            Text(Sections.Delivery, nameof(InstanceSettings.PublicGrpcUrl), "Public gRPC URL", s => s.PublicGrpcUrl, () => delivery.Value.PublicGrpcUrl, (s, v) => s.SetPublicGrpcUrl(v)),

            Flag(Sections.Features, nameof(InstanceSettings.ReportToolEnabled), "Assistant report tool", s => s.ReportToolEnabled, () => reportTool.Value.Enabled, (s, v) => s.SetReportToolEnabled(v)),

            Number(Sections.Telemetry, nameof(InstanceSettings.JobEventCap), "Job event cap", s => s.JobEventCap, () => telemetry.Value.JobEventCap, (s, v) => s.SetJobEventCap(v)),
            Number(Sections.Telemetry, nameof(InstanceSettings.RunEventCap), "Run event cap", s => s.RunEventCap, () => telemetry.Value.RunEventCap, (s, v) => s.SetRunEventCap(v)),
            Number(Sections.Telemetry, nameof(InstanceSettings.TelemetryRetentionDays), "Retention (days)", s => s.TelemetryRetentionDays, () => telemetry.Value.RetentionDays, (s, v) => s.SetTelemetryRetentionDays(v)),

            Number(Sections.Storage, nameof(InstanceSettings.LowDiskFreePercent), "Control plane warning threshold (% free)", s => s.LowDiskFreePercent, () => storage.Value.LowDiskFreePercent, (s, v) => s.SetLowDiskFreePercent(v)),
            Number(Sections.Storage, nameof(InstanceSettings.CriticalDiskFreePercent), "Control plane critical threshold (% free)", s => s.CriticalDiskFreePercent, () => storage.Value.CriticalDiskFreePercent, (s, v) => s.SetCriticalDiskFreePercent(v)),
            Number(Sections.Storage, nameof(InstanceSettings.WorkerLowDiskFreePercent), "Worker warning threshold (% free)", s => s.WorkerLowDiskFreePercent, () => storage.Value.WorkerLowDiskFreePercent, (s, v) => s.SetWorkerLowDiskFreePercent(v)),
            Number(Sections.Storage, nameof(InstanceSettings.WorkerCriticalDiskFreePercent), "Worker critical threshold (% free)", s => s.WorkerCriticalDiskFreePercent, () => storage.Value.WorkerCriticalDiskFreePercent, (s, v) => s.SetWorkerCriticalDiskFreePercent(v)),
            Flag(Sections.Storage, nameof(InstanceSettings.BuildCacheReclaimEnabled), "Reclaim build cache", s => s.BuildCacheReclaimEnabled, () => storage.Value.BuildCacheReclaimEnabled, (s, v) => s.SetBuildCacheReclaimEnabled(v)),
            Flag(Sections.Storage, nameof(InstanceSettings.DanglingImageReclaimEnabled), "Reclaim dangling images", s => s.DanglingImageReclaimEnabled, () => storage.Value.DanglingImageReclaimEnabled, (s, v) => s.SetDanglingImageReclaimEnabled(v)),
            Flag(Sections.Storage, nameof(InstanceSettings.CodonImageReclaimEnabled), "Reclaim codon images", s => s.CodonImageReclaimEnabled, () => storage.Value.CodonImageReclaimEnabled, (s, v) => s.SetCodonImageReclaimEnabled(v)),
            Flag(Sections.Storage, nameof(InstanceSettings.ContainerLogReclaimEnabled), "Reclaim container logs", s => s.ContainerLogReclaimEnabled, () => storage.Value.ContainerLogReclaimEnabled, (s, v) => s.SetContainerLogReclaimEnabled(v)),
            Flag(Sections.Storage, nameof(InstanceSettings.StoppedContainerReclaimEnabled), "Reclaim stopped containers", s => s.StoppedContainerReclaimEnabled, () => storage.Value.StoppedContainerReclaimEnabled, (s, v) => s.SetStoppedContainerReclaimEnabled(v)),
            Text(Sections.Storage, nameof(InstanceSettings.HelperUrl), "Cleanup helper URL", s => s.HelperUrl, () => storage.Value.HelperUrl, (s, v) => s.SetHelperUrl(v)),
            Secret(Sections.Storage, nameof(InstanceSettings.HelperSecret), "Cleanup helper secret", s => s.HelperSecret, () => storage.Value.HelperSecret, (s, v) => s.SetHelperSecret(v)),
            Duration(Sections.Storage, nameof(InstanceSettings.WorkerReclaimInterval), "Worker sweep interval", s => s.WorkerReclaimInterval, () => storage.Value.WorkerReclaimInterval, (s, v) => s.SetWorkerReclaimInterval(v)),

            Number(Sections.Repository, nameof(InstanceSettings.RepositoryProviderTimeoutSeconds), "Provider timeout (seconds)", s => s.RepositoryProviderTimeoutSeconds, () => repository.Value.ProviderTimeoutSeconds, (s, v) => s.SetRepositoryProviderTimeoutSeconds(v)),
            Number(Sections.Repository, nameof(InstanceSettings.RepositoryCacheMaxEntries), "Cache max entries", s => s.RepositoryCacheMaxEntries, () => repository.Value.CacheMaxEntries, (s, v) => s.SetRepositoryCacheMaxEntries(v)),
            new(Sections.Repository, nameof(InstanceSettings.RepositoryCacheMaxBytes), "Cache max bytes", "long", false, false,
                s => s.RepositoryCacheMaxBytes, () => repository.Value.CacheMaxBytes,
                (field, s, value) => s.SetRepositoryCacheMaxBytes(IsBlank(value) ? null
                    : value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var bytes) ? bytes : throw Invalid(field, "a whole number"))),
            Number(Sections.Repository, nameof(InstanceSettings.RepositoryCacheTtlSeconds), "Cache TTL (seconds)", s => s.RepositoryCacheTtlSeconds, () => repository.Value.CacheTtlSeconds, (s, v) => s.SetRepositoryCacheTtlSeconds(v)),
            Number(Sections.Repository, nameof(InstanceSettings.RepositoryRefTtlSeconds), "Ref TTL (seconds)", s => s.RepositoryRefTtlSeconds, () => repository.Value.RefTtlSeconds, (s, v) => s.SetRepositoryRefTtlSeconds(v)),
        ];
        // ToDictionary throws if two fields share a name, so a duplicated nameof entry fails when
        // the catalog is constructed rather than silently shadowing a field.
        _byName = Fields.ToDictionary(field => field.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// Assigned once in the constructor; both the name index and Apply rely on this list.
    /// </summary>
    public IReadOnlyList<InstanceSettingsField> Fields { get; }

    /// <summary>
    /// Applies each named value to the row. A JSON null or a blank string clears the setting, so it
    /// falls back to its default; an unknown name or a value of the wrong type is refused.
    /// </summary>
    public void Apply(InstanceSettings settings, IReadOnlyDictionary<string, JsonElement> values)
    {
        // Values are applied in the dictionary's enumeration order and each setter writes straight
        // to the row, so when a later value is refused, the setters that already ran have changed
        // the passed-in settings object.
        foreach (var (name, value) in values)
        {
            // A name not in the index throws before any conversion, e.g. a key of "Foo" gives
            // "'Foo' is not an instance setting."
            var field = _byName.GetValueOrDefault(name)
                ?? throw new DomainException($"'{name}' is not an instance setting.");
            // The field is passed to its own delegate so that conversion errors can name it by its
            // Label.
            field.Apply(field, settings, value);
        }
    }

    /// <summary>
    /// Text values go through TextOf only, so a whitespace string reaches the setter unchanged
    /// rather than becoming null here; a number or boolean is refused as "must be text".
    /// </summary>
    private static InstanceSettingsField Text(string section, string name, string label,
        Func<InstanceSettings, string?> read, Func<object?> fallback, Action<InstanceSettings, string?> set) =>
        new(section, name, label, "string", false, false, read, fallback, (field, s, value) => set(s, TextOf(field, value)));

    /// <summary>The row keeps the protected form; a blank value clears the secret.</summary>
    private InstanceSettingsField Secret(string section, string name, string label,
        Func<InstanceSettings, string?> read, Func<object?> fallback, Action<InstanceSettings, string?> set) =>
        new(section, name, label, "string", true, false, read, fallback,
            (field, s, value) => set(s, TextOf(field, value) is { } plain && !string.IsNullOrWhiteSpace(plain) ? _protector.Protect(plain) : null));

    /// <summary>
    /// Only JSON true and false are accepted. Null, an absent value or a whitespace string gives
    /// null, and the string "true" is refused because it is neither a boolean nor blank.
    /// </summary>
    private static InstanceSettingsField Flag(string section, string name, string label,
        Func<InstanceSettings, bool?> read, Func<object?> fallback, Action<InstanceSettings, bool?> set) =>
        new(section, name, label, "bool", false, false, s => read(s), fallback, (field, s, value) => set(s, value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ when IsBlank(value) => null,
            _ => throw Invalid(field, "true or false"),
        }));

    /// <summary>
    /// Blank becomes null. Any other value must be a JSON number that fits an Int32: 5 passes,
    /// while 1.5, 3000000000 and the string "5" each throw "must be a whole number".
    /// </summary>
    private static InstanceSettingsField Number(string section, string name, string label,
        Func<InstanceSettings, int?> read, Func<object?> fallback, Action<InstanceSettings, int?> set) =>
        new(section, name, label, "int", false, false, s => read(s), fallback, (field, s, value) => set(s, IsBlank(value) ? null
            : value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : throw Invalid(field, "a whole number")));

    /// <summary>Durations travel in the constant "c" format the settings view writes, e.g. "01:30:00".</summary>
    private static InstanceSettingsField Duration(string section, string name, string label,
        Func<InstanceSettings, TimeSpan?> read, Func<object?> fallback, Action<InstanceSettings, TimeSpan?> set) =>
        new(section, name, label, "timespan", false, false, s => read(s), fallback, (field, s, value) => set(s, IsBlank(value) ? null
            : TimeSpan.TryParseExact(TextOf(field, value), "c", CultureInfo.InvariantCulture, out var span) ? span : throw Invalid(field, "a duration such as 01:30:00")));

    /// <summary>
    /// Shared by Text, Secret and Duration: a string is returned as is, null or undefined gives
    /// null, and any other kind is refused. As a result, a Duration given as a number fails with
    /// the text message rather than the duration one.
    /// </summary>
    private static string? TextOf(InstanceSettingsField field, JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => throw Invalid(field, "text"),
    };

    /// <summary>
    /// Undefined counts as blank alongside JSON null, so a default JsonElement clears a setting
    /// just as null does. A string is blank when it is empty or whitespace, e.g. "  ".
    /// </summary>
    private static bool IsBlank(JsonElement value) =>
        value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
        || (value.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(value.GetString()));

    /// <summary>
    /// Returned rather than thrown so that the helpers can use it in throw expressions inside
    /// ternaries and switch arms. For example, a bad MaxImages value gives "Max images must be a
    /// whole number."
    /// </summary>
    private static DomainException Invalid(InstanceSettingsField field, string expected) =>
        new($"{field.Label} must be {expected}.");
}
