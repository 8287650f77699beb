using Codon.Domain.Delivery;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Token usage total of a run's jobs for one job kind.</summary>
public sealed record RunJobKindTokenTotal(JobKind Kind, long TokensUsed);
