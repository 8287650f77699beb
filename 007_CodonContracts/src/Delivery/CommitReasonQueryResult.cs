namespace Codon.Contracts.Delivery;

/// <summary>
/// Reasons recorded for a commit or an overlapping line range.
/// </summary>
public sealed record CommitReasonQueryResult(
	bool HasRecordedReason,
	IReadOnlyList<CommitReasonView> Reasons);
