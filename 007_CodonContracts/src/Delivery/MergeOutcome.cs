namespace Codon.Contracts.Delivery;

/// <summary>
/// The result of a persisted provider merge action.
/// </summary>
public sealed record MergeOutcome(
    string MergedCommitSha,
    string BaseShaBeforeMerge,
    string? MergedIntegrationSha);
