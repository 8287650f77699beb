/*
 * Carries a project id, title, optional description, start and end dates, epic and blocking
 * milestone ids; the command's result type is a Guid.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record CreateMilestoneCommand(
    ProjectId ProjectId,
    string Title,
    string? Description,
    DateOnly? Start,
    DateOnly? End,
    WorkItemId? EpicId,
    IReadOnlyList<MilestoneId> BlockedBy) : ICommand<Guid>;
