/*
 * Carries a milestone id with a title, optional description, start and end dates, epic and
 * blocking milestone ids; the command's result type is Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record UpdateMilestoneCommand(
    MilestoneId MilestoneId,
    string Title,
    string? Description,
    DateOnly? Start,
    DateOnly? End,
    WorkItemId? EpicId,
    IReadOnlyList<MilestoneId> BlockedBy) : ICommand<Unit>;
