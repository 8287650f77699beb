/*
 * Requests deletion of one work item by its id, returning Unit.
 */
using Codon.Application.Abstractions.Messaging;
using Codon.Domain.Common;

namespace Codon.Application.Planning;

public sealed record DeleteWorkItemCommand(WorkItemId WorkItemId) : ICommand<Unit>;
