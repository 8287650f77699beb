namespace Codon.Contracts.Delivery;

/// <summary>
/// A recorded reason for a published commit's changes to a line range.
/// </summary>
public sealed record CommitReasonView(
	string CommitSha,
	int? StartLine,
	int? EndLine,
	string Reason,
	string Agent,
	Guid? JobId,
	Guid? WorkItemId,
	DateTimeOffset RecordedAt)
{
	/// <summary>
	/// A public const is copied into callers when they compile, so changing this text needs them
	/// rebuilt.
	/// </summary>
	public const string Unattributed = "unattributed";
}
