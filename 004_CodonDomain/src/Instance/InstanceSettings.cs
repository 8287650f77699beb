/*
 * Holds instance-wide defaults as one object whose id is fixed by Create, with every setting
 * nullable. Each setter normalizes or validates its value and then calls Touch, so a successful
 * change also restamps UpdatedAt. Text settings pass through Clean, which folds blank input to
 * null. Numeric limits pass through AtLeastOne or BetweenOneAndHundred, and durations must not be
 * negative. The key, token and secret setters store the string exactly as given. No guard rejects
 * null, so any setting can be cleared by passing null.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Instance;

/// <summary>Singleton row of mutable instance defaults.</summary>
public sealed class InstanceSettings
{
    /// <summary>
    /// The id that Create assigns. Every object built through Create carries this same value.
    /// </summary>
    public const int SingleRowId = 1;

    /// <summary>
    /// With this private constructor, code outside the class has to use the static Create factory.
    /// </summary>
    private InstanceSettings() { }

    public int Id { get; private init; }

    /// <summary>
    /// Each of these starts as null from Create. It only changes through its matching setter,
    /// because every property has a private setter.
    /// </summary>
    public string? ProviderType { get; private set; }
    public string? WireApi { get; private set; }
    public string? BaseUrl { get; private set; }
    public string? ApiKey { get; private set; }
    public string? Model { get; private set; }
    public string? AssistantModel { get; private set; }
    public string? CoderModel { get; private set; }
    public string? ReviewerModel { get; private set; }
    public string? QaModel { get; private set; }
    public string? TriageModel { get; private set; }
    public string? DocsModel { get; private set; }
    public string? SpecialistModel { get; private set; }
    public string? BaseDirectory { get; private set; }
    public string? GitHubToken { get; private set; }
    public bool? UseLoggedInUser { get; private set; }

    public bool? VisionEnabled { get; private set; }
    public int? MaxImages { get; private set; }
    public int? MaxConcurrentRuns { get; private set; }
    public string? CommitName { get; private set; }
    public string? CommitEmail { get; private set; }
    public int? DefaultMaxParallelJobs { get; private set; }
    public int? DefaultMaxReviewRounds { get; private set; }
    public int? DefaultMaxQaRounds { get; private set; }
    public int? DefaultItemTokenBudget { get; private set; }
    public int? DefaultMilestoneTokenBudget { get; private set; }
    public int? MaxAttempts { get; private set; }
    public TimeSpan? RetryDelay { get; private set; }
    public string? PublicBaseUrl { get; private set; }
    public string? PublicGrpcUrl { get; private set; }
    /// <summary>Whether the assistant's report tool is exposed.</summary>
    public bool? ReportToolEnabled { get; private set; }

    /// <summary>Per-job event cap.</summary>
    public int? JobEventCap { get; private set; }
    public int? RunEventCap { get; private set; }
    /// <summary>Telemetry retention window in days.</summary>
    public int? TelemetryRetentionDays { get; private set; }
    /// <summary>
    /// Each threshold is range-checked on its own by BetweenOneAndHundred, 1 to 100 inclusive. No
    /// setter compares a warning threshold with its critical partner.
    /// </summary>
    public int? LowDiskFreePercent { get; private set; }
    public int? CriticalDiskFreePercent { get; private set; }
    public int? WorkerLowDiskFreePercent { get; private set; }
    public int? WorkerCriticalDiskFreePercent { get; private set; }
    /// <summary>Whether build-cache reclamation is enabled.</summary>
    public bool? BuildCacheReclaimEnabled { get; private set; }
    public bool? DanglingImageReclaimEnabled { get; private set; }
    public bool? CodonImageReclaimEnabled { get; private set; }
    public bool? ContainerLogReclaimEnabled { get; private set; }
    public bool? StoppedContainerReclaimEnabled { get; private set; }
    public string? HelperUrl { get; private set; }
    /// <summary>Encrypted helper secret.</summary>
    public string? HelperSecret { get; private set; }
    public TimeSpan? WorkerReclaimInterval { get; private set; }

    public int? RepositoryProviderTimeoutSeconds { get; private set; }
    public int? RepositoryCacheMaxEntries { get; private set; }
    /// <summary>
    /// This limit is a long, unlike the other counts, so its setter checks the lower bound inline
    /// instead of calling the int-only AtLeastOne.
    /// </summary>
    public long? RepositoryCacheMaxBytes { get; private set; }
    public int? RepositoryCacheTtlSeconds { get; private set; }
    public int? RepositoryRefTtlSeconds { get; private set; }
    /// <summary>
    /// Unlike the other properties, this one has a public setter. Neither Touch nor any setter
    /// method here changes it.
    /// </summary>
    public uint RowVersion { get; set; }
    /// <summary>
    /// Set by Create and afterwards only by Touch, always from DateTimeOffset.UtcNow.
    /// </summary>
    public DateTimeOffset UpdatedAt { get; private set; }

    /// <summary>
    /// Only Id and UpdatedAt are set here, so every setting on a new object reads as null until a
    /// setter runs.
    /// </summary>
    public static InstanceSettings Create() => new()
    {
        Id = SingleRowId,
        UpdatedAt = DateTimeOffset.UtcNow,
    };

    public void SetProviderType(string? value)
    {
        ProviderType = Clean(value);
        Touch();
    }

    public void SetWireApi(string? value)
    {
        WireApi = Clean(value);
        Touch();
    }

    public void SetBaseUrl(string? value)
    {
        BaseUrl = Clean(value);
        Touch();
    }

    /// <summary>
    /// Stored verbatim, with no Clean call. A whitespace-only string is kept as is rather than
    /// becoming null, unlike the text settings.
    /// </summary>
    public void SetApiKey(string? encryptedValue)
    {
        ApiKey = encryptedValue;
        Touch();
    }

    public void SetModel(string? value)
    {
        Model = Clean(value);
        Touch();
    }

    public void SetAssistantModel(string? value)
    {
        AssistantModel = Clean(value);
        Touch();
    }

    public void SetCoderModel(string? value)
    {
        CoderModel = Clean(value);
        Touch();
    }

    public void SetReviewerModel(string? value)
    {
        ReviewerModel = Clean(value);
        Touch();
    }

    public void SetQaModel(string? value)
    {
        QaModel = Clean(value);
        Touch();
    }

    public void SetTriageModel(string? value)
    {
        TriageModel = Clean(value);
        Touch();
    }

    public void SetDocsModel(string? value)
    {
        DocsModel = Clean(value);
        Touch();
    }

    public void SetSpecialistModel(string? value)
    {
        SpecialistModel = Clean(value);
        Touch();
    }

    public void SetBaseDirectory(string? value)
    {
        BaseDirectory = Clean(value);
        Touch();
    }

    /// <summary>
    /// Same verbatim handling as SetApiKey: no trimming and no blank-to-null folding.
    /// </summary>
    public void SetGitHubToken(string? encryptedValue)
    {
        GitHubToken = encryptedValue;
        Touch();
    }

    /// <summary>
    /// Booleans have no guard. True, false and null are all stored as given.
    /// </summary>
    public void SetUseLoggedInUser(bool? useLoggedInUser)
    {
        UseLoggedInUser = useLoggedInUser;
        Touch();
    }

    public void SetVisionEnabled(bool? enabled) { VisionEnabled = enabled; Touch(); }
    public void SetMaxImages(int? maxImages)
    {
        // Zero is allowed here, unlike the AtLeastOne limits. For example 0 is stored, -1 throws,
        // and null clears the value.
        if (maxImages is < 0) throw new DomainException("Max images must be zero or greater.");
        MaxImages = maxImages; Touch();
    }
    /// <summary>
    /// AtLeastOne returns its input unchanged when it passes, so the assignment happens only after
    /// validation succeeds.
    /// </summary>
    public void SetMaxConcurrentRuns(int? maxConcurrentRuns)
    { MaxConcurrentRuns = AtLeastOne(maxConcurrentRuns, "Max concurrent runs"); Touch(); }
    public void SetCommitName(string? value) { CommitName = Clean(value); Touch(); }
    public void SetCommitEmail(string? value) { CommitEmail = Clean(value); Touch(); }
    public void SetDefaultMaxParallelJobs(int? maxParallelJobs)
    {
        DefaultMaxParallelJobs = AtLeastOne(maxParallelJobs, "Default max parallel jobs");
        Touch();
    }

    public void SetDefaultMaxReviewRounds(int? maxReviewRounds)
    {
        DefaultMaxReviewRounds = AtLeastOne(maxReviewRounds, "Default max review rounds");
        Touch();
    }

    public void SetDefaultMaxQaRounds(int? maxQaRounds)
    {
        DefaultMaxQaRounds = AtLeastOne(maxQaRounds, "Default max QA rounds");
        Touch();
    }

    public void SetDefaultItemTokenBudget(int? tokenBudget)
    {
        DefaultItemTokenBudget = AtLeastOne(tokenBudget, "Default item token budget");
        Touch();
    }

    public void SetDefaultMilestoneTokenBudget(int? tokenBudget)
    {
        DefaultMilestoneTokenBudget = AtLeastOne(tokenBudget, "Default milestone token budget");
        Touch();
    }

    public void SetMaxAttempts(int? maxAttempts)
    { MaxAttempts = AtLeastOne(maxAttempts, "Max attempts"); Touch(); }

    public void SetRetryDelay(TimeSpan? retryDelay)
    {
        // The property pattern matches only a non-null TimeSpan with negative ticks. TimeSpan.Zero
        // and null are both accepted.
        if (retryDelay is { Ticks: < 0 }) throw new DomainException("Retry delay must not be negative.");
        RetryDelay = retryDelay;
        Touch();
    }

    public void SetPublicBaseUrl(string? value)
    {
        PublicBaseUrl = Clean(value); Touch();
    }

    public void SetPublicGrpcUrl(string? value)
    {
        PublicGrpcUrl = Clean(value); Touch();
    }

    public void SetReportToolEnabled(bool? enabled) { ReportToolEnabled = enabled; Touch(); }
    public void SetJobEventCap(int? cap) { JobEventCap = AtLeastOne(cap, "Job event cap"); Touch(); }
    public void SetRunEventCap(int? cap) { RunEventCap = AtLeastOne(cap, "Run event cap"); Touch(); }
    public void SetTelemetryRetentionDays(int? days) { TelemetryRetentionDays = AtLeastOne(days, "Telemetry retention days"); Touch(); }
    /// <summary>
    /// Each threshold is range-checked on its own. For example 0 or 101 throws, while 1, 100 or
    /// null is stored.
    /// </summary>
    public void SetLowDiskFreePercent(int? percent) { LowDiskFreePercent = BetweenOneAndHundred(percent, "Control plane warning threshold"); Touch(); }
    public void SetCriticalDiskFreePercent(int? percent) { CriticalDiskFreePercent = BetweenOneAndHundred(percent, "Control plane critical threshold"); Touch(); }
    public void SetWorkerLowDiskFreePercent(int? percent) { WorkerLowDiskFreePercent = BetweenOneAndHundred(percent, "Worker warning threshold"); Touch(); }
    public void SetWorkerCriticalDiskFreePercent(int? percent) { WorkerCriticalDiskFreePercent = BetweenOneAndHundred(percent, "Worker critical threshold"); Touch(); }
    public void SetBuildCacheReclaimEnabled(bool? enabled) { BuildCacheReclaimEnabled = enabled; Touch(); }
    public void SetDanglingImageReclaimEnabled(bool? enabled) { DanglingImageReclaimEnabled = enabled; Touch(); }
    public void SetCodonImageReclaimEnabled(bool? enabled) { CodonImageReclaimEnabled = enabled; Touch(); }
    public void SetContainerLogReclaimEnabled(bool? enabled) { ContainerLogReclaimEnabled = enabled; Touch(); }
    public void SetStoppedContainerReclaimEnabled(bool? enabled) { StoppedContainerReclaimEnabled = enabled; Touch(); }
    public void SetHelperUrl(string? value) { HelperUrl = Clean(value); Touch(); }
    /// <summary>
    /// Same verbatim storage as the other secret-style values, bypassing Clean.
    /// </summary>
    public void SetHelperSecret(string? encryptedValue) { HelperSecret = encryptedValue; Touch(); }
    public void SetWorkerReclaimInterval(TimeSpan? interval)
    {
        // Same rule as SetRetryDelay: zero and null pass, and only negative intervals throw.
        if (interval is { Ticks: < 0 }) throw new DomainException("The worker reclamation interval must not be negative.");
        WorkerReclaimInterval = interval;
        Touch();
    }

    public void SetRepositoryProviderTimeoutSeconds(int? seconds)
    {
        RepositoryProviderTimeoutSeconds = AtLeastOne(
            seconds,
            "Repository provider timeout");
        Touch();
    }

    public void SetRepositoryCacheMaxEntries(int? entries)
    {
        RepositoryCacheMaxEntries = AtLeastOne(entries, "Repository cache max entries");
        Touch();
    }

    public void SetRepositoryCacheMaxBytes(long? bytes)
    {
        // The pattern does not match null, so null clears the limit. 0 throws, while 1 and
        // anything larger is stored.
        if (bytes is < 1) throw new DomainException(
            "Repository cache max bytes must be at least 1.");
        RepositoryCacheMaxBytes = bytes;
        Touch();
    }

    public void SetRepositoryCacheTtlSeconds(int? seconds)
    {
        // The TTL and timeout setters all share the same lower bound of 1, so 0 seconds cannot be
        // configured.
        RepositoryCacheTtlSeconds = AtLeastOne(
            seconds,
            "Repository cache TTL");
        Touch();
    }

    public void SetRepositoryRefTtlSeconds(int? seconds)
    {
        RepositoryRefTtlSeconds = AtLeastOne(seconds, "Repository ref TTL");
        Touch();
    }

    private static string? Clean(string? value)
    {
        // Example: "  abc " becomes "abc", "   " trims to empty and becomes null, and null stays
        // null. Empty strings are never stored through this path.
        var trimmed = value?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }

    private static int? AtLeastOne(int? value, string label)
    {
        // A relational pattern never matches null, so null falls through and is returned. For
        // example 0 throws, 5 returns 5, and null returns null.
        if (value is < 1)
            throw new DomainException($"{label} must be at least 1.");
        return value;
    }

    private static int? BetweenOneAndHundred(int? value, string label)
    {
        // Both bounds are inclusive: 1 and 100 pass, while 0 and 101 throw. Null passes because
        // neither pattern matches it.
        if (value is < 1 or > 100)
            throw new DomainException($"{label} must be between 1 and 100.");
        return value;
    }

    /// <summary>
    /// Each setter calls this only after its assignment. When a guard throws, neither the setting
    /// nor UpdatedAt changes.
    /// </summary>
    private void Touch() => UpdatedAt = DateTimeOffset.UtcNow;
}
