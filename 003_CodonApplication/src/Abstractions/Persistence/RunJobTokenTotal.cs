using Codon.Domain.Common;

namespace Codon.Application.Abstractions.Persistence;

/// <summary>Token usage totals of a run's jobs for one work item.</summary>
public sealed record RunJobTokenTotal(
    WorkItemId? WorkItemId,
    long TokensUsed,
    long TokensUsedReviewing);
