/*
 * Requests retrying the milestone of the run identified by RunId; returns Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record RetryMilestoneCommand(DevelopmentRunId RunId) : ICommand<Unit>;
