/*
 * Domain event carrying a milestone id, its project id and a timestamp.
 */
using Codon.Domain.Common;

namespace Codon.Domain.Planning;

public sealed record MilestoneRescheduled(MilestoneId MilestoneId, ProjectId ProjectId, DateTimeOffset OccurredAt) : IDomainEvent;
