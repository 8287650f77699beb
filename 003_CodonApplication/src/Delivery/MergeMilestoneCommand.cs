/*
 * Requests merging the milestone of the development run identified by RunId; returns Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Delivery;

namespace Codon.Application.Delivery;

public sealed record MergeMilestoneCommand(DevelopmentRunId RunId) : ICommand<Unit>;
