namespace Codon.Contracts.Delivery;

/// <summary>
/// A contiguous range of line numbers with no recorded reason.
/// </summary>
public sealed record UnreasonedLineRange(int StartLine, int EndLine);

/// <summary>
/// The lines of a file with no recorded reason attributed to them.
/// </summary>
public sealed record UnreasonedLinesResult(
	int TotalLines,
	IReadOnlyList<UnreasonedLineRange> Unreasoned,
	bool AttributedByBlame);
