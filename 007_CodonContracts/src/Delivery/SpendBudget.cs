namespace Codon.Contracts.Delivery;

/// <summary>
/// How a milestone's model-spend ceiling relates to the tokens spent so far.
/// </summary>
public enum SpendStatus
{
	/// <summary>The milestone has no model-spend ceiling.</summary>
	Unbudgeted,
	/// <summary>Spend is within budget.</summary>
	WithinBudget,
	/// <summary>Spend has reached the warning threshold of the ceiling.</summary>
	Warning,
	/// <summary>Spend has reached or exceeded the ceiling.</summary>
	Breached,
}

/// <summary>
/// Model-spend budget thresholds and status for a milestone, project, and work item.
/// </summary>
public static class SpendBudget
{
	/// <summary>Fraction of the ceiling at which spend reaches warning status.</summary>
	public const double WarningThreshold = 0.8;

	/// <summary>
	/// Prefix of the stop reason written when the milestone spend ceiling suppresses
	/// further dispatch; a job's stop is classified as a milestone budget gate by this prefix.
	/// </summary>
	public const string MilestoneCeilingPrefix = "Milestone budget reached";

	/// <summary>Budget status for the given spend and optional ceiling.</summary>
	public static SpendStatus StatusOf(long spentTokens, long? ceilingTokens)
	{
		// A null ceiling means Unbudgeted whatever the spend, matching Remaining returning null
		// for the same input.
		if (ceilingTokens is not { } ceiling)
		{
			return SpendStatus.Unbudgeted;
		}

		// Checked before the warning threshold so spend at or over the ceiling is never reported
		// as Warning. A zero ceiling is breached even at zero spend.
		if (spentTokens >= ceiling)
		{
			return SpendStatus.Breached;
		}

		// The threshold is compared as a double. A ceiling of 1000 warns from 800 through 999. A
		// ceiling of 7 gives 5.6, so 6 is the first warning spend.
		return spentTokens >= ceiling * WarningThreshold
			? SpendStatus.Warning
			: SpendStatus.WithinBudget;
	}

	/// <summary>Tokens remaining below the ceiling, or <c>null</c> when unbudgeted.</summary>
	public static long? Remaining(long spentTokens, long? ceilingTokens) =>
		ceilingTokens is { } ceiling ? Math.Max(0, ceiling - spentTokens) : null;

	/// <summary>
	/// The reason recorded on a job a milestone spend ceiling stops before it runs.
	/// Shared by the daemon's preflight gate and the host CLI's run-once path so a
	/// gated job reads the same wherever it is driven from.
	/// </summary>
	public static string MilestoneCeilingReason(long spentTokens, long ceilingTokens) =>
		$"{MilestoneCeilingPrefix}: {spentTokens:N0} of {ceilingTokens:N0} model tokens";

	/// <summary>
	/// Whether a stop reason records the milestone spend ceiling suppressing dispatch.
	/// </summary>
	public static bool IsMilestoneCeilingReason(string? reason) =>
		reason?.StartsWith(MilestoneCeilingPrefix, StringComparison.Ordinal) == true;

	/// <summary>
	/// The reason recorded on an implementation job that the work item's own spend
	/// ceiling suppresses before it runs, so a clarifier-set ceiling has a
	/// deterministic backstop rather than relying on the agent honouring a prompt.
	/// </summary>
	public static string WorkItemCeilingReason(long spentTokens, long ceilingTokens) =>
		$"Work item budget reached: {spentTokens:N0} of {ceilingTokens:N0} model tokens";

	/// <summary>
	/// The reason recorded on a review that a spend ceiling suppresses before its agent runs.
	/// </summary>
	public static string ReviewCeilingReason(long spentTokens, long ceilingTokens) =>
		$"Review budget reached: {spentTokens:N0} of {ceilingTokens:N0} model tokens";
}
