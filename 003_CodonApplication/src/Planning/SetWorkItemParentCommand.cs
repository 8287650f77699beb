/*
 * Command carrying a work item id and an optional parent id, producing Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record SetWorkItemParentCommand(
    WorkItemId WorkItemId,
    WorkItemId? ParentId) : ICommand<Unit>;
