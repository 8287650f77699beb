/*
 * Represents a request to edit a work item's descriptive fields. Type, Priority, Estimate and
 * DueDate are nullable, and ExpectedVersion is null unless given.
 */
using Codon.Application.Abstractions;
using Codon.Application.Abstractions.Messaging;
using Codon.Application.Abstractions.Persistence;
using Codon.Application.Access;
using Codon.Domain.Common;
using Codon.Domain.Planning;

namespace Codon.Application.Planning;

public sealed record EditWorkItemDetailsCommand(WorkItemId WorkItemId, string Title, string Description,
    WorkItemType? Type, Priority? Priority, int? Estimate, DateOnly? DueDate, IReadOnlyList<Label> Labels,
    int? ExpectedVersion = null) : ICommand<Unit>;
