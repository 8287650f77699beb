namespace Codon.Application.Delivery;

/// <summary>Configurable concurrency and retry settings.</summary>
public sealed class DeliveryOptions
{
    /// <summary>
    /// Configuration section name for these options; renaming it moves where the values must sit in
    /// settings.
    /// </summary>
    public const string SectionName = "Delivery";

    /// <summary>Used when no project-specific <c>MaxParallelJobs</c> is set (admin Settings).</summary>
    public int DefaultMaxParallelJobs { get; set; } = 2;

    /// <summary>Used when no project-specific <c>MaxReviewRounds</c> is set (admin Settings).</summary>
    public int DefaultMaxReviewRounds { get; set; } = 5;

    /// <summary>Used when no project-specific <c>MaxQaRounds</c> is set.</summary>
    public int DefaultMaxQaRounds { get; set; } = 3;

    /// <summary>
    /// Attempts and delay carry no Default prefix, unlike the per-project fallbacks above.
    /// </summary>
    public int MaxAttempts { get; set; } = 3;

    public TimeSpan RetryDelay { get; set; } = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Optional per-item token budget override. <c>null</c> keeps the
    /// per-deliverable defaults on <see cref="Codon.Application.Tokens.TokenBudgetSettings"/>.
    /// </summary>
    public int? DefaultItemTokenBudget { get; set; }

    /// <summary>Optional single cap override for review/fix loops; see <see cref="DefaultItemTokenBudget"/> for when to use this.</summary>
    public int? DefaultReviewTokenBudget { get; set; }

    /// <summary>Optional single cap override for the milestone-level loops; see <see cref="DefaultItemTokenBudget"/> for when to use this.</summary>
    public int? DefaultMilestoneTokenBudget { get; set; }

    /// <summary>Default git commit identity.</summary>
    public string CommitName { get; set; } = "Codon";
    /// <summary>
    /// Paired with CommitName as the default commit author; both are used only when nothing
    /// overrides them.
    /// </summary>
    public string CommitEmail { get; set; } = "codon@localhost";

    /// <summary>Public web app base URL handed to delivery servers.</summary>
    public string PublicBaseUrl { get; set; } = string.Empty;

    /// <summary>Public gRPC URL handed to delivery servers.</summary>
    public string PublicGrpcUrl { get; set; } = string.Empty;
}
