namespace Codon.Contracts.Delivery;

/// <summary>
/// Transport-neutral structured log entry assigned to an agent job.
/// </summary>
public sealed record JobEventView(
	Guid Id,
	long Seq,
	string Kind,
	string Text,
	string Data,
	DateTimeOffset CreatedAt);
