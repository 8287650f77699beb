/*
 * Carries the identifier of a milestone to close; the command's result type is Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record CloseMilestoneCommand(MilestoneId MilestoneId) : ICommand<Unit>;
