using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

/// <summary>Edits a milestone's details.</summary>
public sealed record EditMilestoneDetailsCommand(
    MilestoneId MilestoneId,
    string Title,
    string? Description,
    DateOnly? Start,
    DateOnly? End,
    WorkItemId? EpicId) : ICommand<Unit>;
