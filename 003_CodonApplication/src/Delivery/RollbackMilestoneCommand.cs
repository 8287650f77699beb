/*
 * Requests rolling back a run's milestone, carrying a caller-supplied Reason; returns Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record RollbackMilestoneCommand(DevelopmentRunId RunId, string Reason) : ICommand<Unit>;
